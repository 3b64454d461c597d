/*
 * The interface's own remembered choices: flags such as "the tour was shown" or "motion is off",
 * and which rail groups are open. They live in one small JSON file beside the app's other local
 * files; an unreadable file counts as empty, and each change is written at once.
 */
using System.IO;
using System.Text.Json;

namespace EvraFen.App.Services;

/// <summary>Remembered interface preferences.</summary>
public sealed class UiSettingsStore
{
    private readonly string _file;
    private readonly Dictionary<string, bool> _values;

    public static UiSettingsStore Default { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SeldeVia", "EvraFen", "ui.json"));

    public UiSettingsStore(string file)
    {
        _file = file;
        _values = Read(file);
    }

    /// <summary>The key under which a rail group's open state is kept.</summary>
    public static string NavOpen(string groupKey) => "nav_open." + groupKey;

    /// <summary>Whether a flag was ever set.</summary>
    public bool Has(string key) => _values.ContainsKey(key);

    /// <summary>The stored value, or null when none was stored.</summary>
    public bool? Get(string key) => _values.TryGetValue(key, out var value) ? value : null;

    /// <summary>Stores a value and writes the file.</summary>
    public void Set(string key, bool value = true)
    {
        _values[key] = value;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file, JsonSerializer.Serialize(_values));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Not remembered this time; the value still holds for this run.
        }
    }

    private static Dictionary<string, bool> Read(string file)
    {
        try
        {
            return File.Exists(file)
                ? JsonSerializer.Deserialize<Dictionary<string, bool>>(File.ReadAllText(file)) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }
}
