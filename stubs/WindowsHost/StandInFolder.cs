// Stand-in for the Windows machine's own stores (registry hives, service control manager, task
// scheduler, power schemes, AppX repository...): the folder of JSON files where the Windows host
// stand-in keeps that state, so what one run writes the next run reads.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvraFen.WindowsHost;

/// <summary>
/// The stand-in's state folder, named by the setting <see cref="Setting"/> (by default a folder
/// under the data directory). One JSON file per store; a file never written reads as absent.
/// </summary>
public sealed class StandInFolder
{
    /// <summary>The environment setting naming the folder.</summary>
    public const string Setting = "EVRAFEN_WINDOWS_STANDIN";

    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() },
    };

    public StandInFolder(string path) => Path = System.IO.Path.GetFullPath(path);

    public string Path { get; }

    /// <summary>The folder the setting names, or <paramref name="defaultPath"/> when it is unset.</summary>
    public static StandInFolder FromSetting(string defaultPath) =>
        new(Environment.GetEnvironmentVariable(Setting) is { Length: > 0 } named ? named : defaultPath);

    public string File(string name) => System.IO.Path.Combine(Path, name);

    /// <summary>The stored value, or null when the file was never written.</summary>
    public T? Read<T>(string name) where T : class
    {
        var file = File(name);
        return System.IO.File.Exists(file) ? JsonSerializer.Deserialize<T>(System.IO.File.ReadAllText(file), Json) : null;
    }

    /// <summary>A stored map by name, its names compared without case as Windows does.</summary>
    public Dictionary<string, TValue> ReadMap<TValue>(string name) =>
        new(Read<Dictionary<string, TValue>>(name) ?? [], StringComparer.OrdinalIgnoreCase);

    /// <summary>Written to a temporary file, then moved over the old one.</summary>
    public void Write<T>(string name, T value)
    {
        Directory.CreateDirectory(Path);
        var file = File(name);
        System.IO.File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(value, Json));
        System.IO.File.Move(file + ".tmp", file, overwrite: true);
    }
}
