using System.IO;
using System.Text.Json;
using EvraFen.Core.Model;

namespace EvraFen.App.Services;

/// <summary>The user's local edits to the resolved catalog: the games they added themselves and the detected ones they
/// hid. The added games ride a <c>exe</c> launch; the hidden list is the ids left out.</summary>
public sealed record GameChoices(IReadOnlyList<CustomGame> Custom, IReadOnlyList<string> Hidden)
{
    public static GameChoices Empty { get; } = new([], []);
}

/// <summary>The local choices file, written through a temporary file so a save never leaves it half written.</summary>
public sealed class GameStore
{
    /// <summary>
    /// Load and Save share these options, so the camelCase keys written are the same ones read
    /// back.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public static GameStore Default { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SeldeVia", "EvraFen", "games.json"));

    public GameStore(string file) => File = file;

    public string File { get; }

    public GameChoices Load()
    {
        try
        {
            if (!System.IO.File.Exists(File))
                return GameChoices.Empty;
            var raw = JsonSerializer.Deserialize<GameChoices>(System.IO.File.ReadAllText(File), Options);
            // Null lists from the file count as empty. Custom games with a blank name or a path
            // that IsExecutable refuses are dropped, and so are blank hidden ids, so one bad entry
            // does not fail the whole load.
            return raw == null ? GameChoices.Empty : new GameChoices(
                [.. (raw.Custom ?? []).Where(c => !string.IsNullOrWhiteSpace(c.Name) && IsExecutable(c.Path))],
                [.. (raw.Hidden ?? []).Where(h => !string.IsNullOrWhiteSpace(h))]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return GameChoices.Empty; // A torn or hand-mangled choices file counts as none, not a crash.
        }
    }

    public void Save(GameChoices choices)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(File)!);
        // The temporary file sits beside the target, so the move below stays within one folder.
        var temp = File + ".tmp";
        System.IO.File.WriteAllText(temp, JsonSerializer.Serialize(choices, Options));
        // The replace happens only after the full write succeeds, so a failure before it leaves
        // the previous choices file as it was.
        System.IO.File.Move(temp, File, overwrite: true);
    }

    /// <summary>Whether <paramref name="path"/> can run at all: an absolute, straightforward <c>.exe</c>. Relative paths,
    /// other file types and shell URIs are refused at the boundary rather than launched.</summary>
    public static bool IsExecutable(string? path) => !string.IsNullOrWhiteSpace(path)
        && Path.IsPathFullyQualified(path) && !path.StartsWith(@"\\", StringComparison.Ordinal)
        && string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>The catalog row a user-picked path becomes, so one card renders, searches and launches every game
    /// alike. The id folds from the lower-cased path.</summary>
    public static InstalledGame ToGame(CustomGame game) => new(
        Id: $"custom:{game.Path.ToLowerInvariant()}", Launcher: GameLauncher.Custom, Name: game.Name,
        InstallPath: Path.GetDirectoryName(game.Path) ?? string.Empty, Executables: [Path.GetFileName(game.Path)],
        Launch: new GameLaunch(GameLaunchKind.Executable, game.Path), null, game.Path);
}
