// Stand-in for the Windows registry (HKLM and the user hive, 64-bit view): keys and their values
// are kept in registry.json of the stand-in folder.
using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;

namespace EvraFen.WindowsHost;

/// <summary>
/// Keys are named as <see cref="RegistryLocation.ToString"/> prints them (HKLM\... or HKU\...);
/// key and value names compare without case. Writing a value creates its key, and a key holding
/// a subkey exists as the registry's parent keys do.
/// </summary>
public sealed class StandInRegistry(StandInFolder folder) : IRegistry
{
    private const string File = "registry.json";

    public bool KeyExists(RegistryLocation key)
    {
        var keys = Load();
        return key.Path.Length == 0 || keys.ContainsKey(Name(key)) || HasSubkey(keys, Name(key));
    }

    public RegistryData? GetValue(RegistryLocation key, string name) =>
        Load().TryGetValue(Name(key), out var values) && values.TryGetValue(name, out var data) ? data : null;

    public void SetValue(RegistryLocation key, string name, RegistryData data)
    {
        var keys = Load();
        if (!keys.TryGetValue(Name(key), out var values))
        {
            keys[Name(key)] = values = new(StringComparer.OrdinalIgnoreCase);
        }

        values[name] = data;
        folder.Write(File, keys);
    }

    public void DeleteValue(RegistryLocation key, string name)
    {
        var keys = Load();
        // A missing key or value leaves nothing to delete and is not an error.
        if (keys.TryGetValue(Name(key), out var values) && values.Remove(name))
        {
            folder.Write(File, keys);
        }
    }

    public bool DeleteKeyIfEmpty(RegistryLocation key)
    {
        var keys = Load();
        var name = Name(key);
        if (HasSubkey(keys, name) || keys.TryGetValue(name, out var values) && values.Count > 0)
        {
            return false;
        }

        if (keys.Remove(name))
        {
            folder.Write(File, keys);
        }

        return true;
    }

    private Dictionary<string, Dictionary<string, RegistryData>> Load() =>
        folder.ReadMap<Dictionary<string, RegistryData>>(File)
            .ToDictionary(k => k.Key, k => new Dictionary<string, RegistryData>(k.Value, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);

    private static string Name(RegistryLocation key) => (key with { Path = key.Path.Trim('\\') }).ToString();

    private static bool HasSubkey(Dictionary<string, Dictionary<string, RegistryData>> keys, string name) =>
        keys.Keys.Any(k => k.StartsWith(name + "\\", StringComparison.OrdinalIgnoreCase));
}
