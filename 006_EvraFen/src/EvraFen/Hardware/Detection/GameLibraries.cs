/*
 * Turns the game sources into the folders games are installed in and into the installed games
 * themselves. Steam lists its libraries in steamapps\libraryfolders.vdf and each game in an
 * appmanifest_<id>.acf there; Epic writes one .item JSON manifest per game under ProgramData; GOG
 * and Ubisoft entries carry their install folder. A source that is missing or unreadable gives
 * nothing, never an error.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using EvraFen.Core.Model;

namespace EvraFen.Hardware.Detection;

/// <summary>
/// Game libraries (the folders holding games, with the disk kind under each) and installed games,
/// read from <see cref="GameSources"/>.
/// </summary>
internal static partial class GameLibraries
{
    [GeneratedRegex("\"(\\w+)\"\\s+\"((?:[^\"\\\\]|\\\\.)*)\"")]
    private static partial Regex KeyValue();

    /// <summary>One folder per launcher and location, in source order, without repeats.</summary>
    public static IReadOnlyList<GameLibraryInfo> Detect(GameSources sources, Func<string, DiskMediaKind> mediaOfPath)
    {
        var folders = new List<(string Launcher, string Path)>();
        folders.AddRange(SteamLibraries(sources.SteamPath).Select(p => ("Steam", p)));
        folders.AddRange(EpicManifests(sources.ProgramData).Select(m => ("Epic", Parent(m.InstallLocation))));
        folders.AddRange(sources.Gog().Select(g => ("GOG", Parent(g.InstallLocation))));
        folders.AddRange(sources.Ubisoft().Select(u => ("Ubisoft", Parent(u.InstallDir))));
        folders.AddRange(sources.XboxFolders().Select(p => ("Xbox", p)));
        return folders
            .Where(f => !string.IsNullOrEmpty(f.Path) && Directory.Exists(f.Path))
            .DistinctBy(f => (f.Launcher, f.Path.TrimEnd('\\').ToUpperInvariant()))
            .Select(f => new GameLibraryInfo(f.Launcher, f.Path, mediaOfPath(f.Path)))
            .ToList();
    }

    /// <summary>The installed games whose folder still exists, with their executables and launch.</summary>
    public static IReadOnlyList<InstalledGame> Games(GameSources sources)
    {
        var games = new List<InstalledGame>();
        foreach (var library in SteamLibraries(sources.SteamPath))
        {
            var apps = Path.Combine(library, "steamapps");
            if (!Directory.Exists(apps)) continue;
            foreach (var manifest in Directory.EnumerateFiles(apps, "appmanifest_*.acf"))
            {
                var values = Values(manifest);
                if (values.TryGetValue("appid", out var id) && values.TryGetValue("installdir", out var dir))
                {
                    Add(games, id, GameLauncher.Steam, values.GetValueOrDefault("name") ?? dir,
                        Path.Combine(apps, "common", dir), $"steam://rungameid/{id}");
                }
            }
        }
        foreach (var (appName, displayName, location) in EpicManifests(sources.ProgramData))
        {
            Add(games, appName, GameLauncher.Epic, displayName ?? appName, location,
                $"com.epicgames.launcher://apps/{appName}?action=launch&silent=true");
        }
        foreach (var (key, displayName, location, _) in sources.Gog())
        {
            if (location is not null)
                Add(games, key, GameLauncher.Gog, displayName ?? Path.GetFileName(location.TrimEnd('\\')), location, uri: null);
        }
        foreach (var (key, dir) in sources.Ubisoft())
        {
            if (dir is not null)
                Add(games, key, GameLauncher.Ubisoft, Path.GetFileName(dir.TrimEnd('\\', '/')), dir, $"uplay://launch/{key}/0");
        }
        return games;
    }

    /// <summary>
    /// A game is kept only when its folder exists; its executables are file names. Without a
    /// launcher URI it starts through the full path of its first executable, and without one of
    /// those it is left out.
    /// </summary>
    private static void Add(List<InstalledGame> games, string id, GameLauncher launcher, string name, string folder, string? uri)
    {
        if (!Directory.Exists(folder)) return;
        var executables = Directory.EnumerateFiles(folder, "*.exe")
            .Select(Path.GetFileName)
            .OfType<string>()
            .Where(name => !GameExecutables.IsNotAGame(name))
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var launch = uri is not null ? new GameLaunch(GameLaunchKind.Uri, uri)
            : executables.Count > 0 ? new GameLaunch(GameLaunchKind.Executable, Path.Combine(folder, executables[0]))
            : null;
        if (launch is null) return;
        games.Add(new InstalledGame(id, launcher, name, folder, executables, launch, ImagePath: null, IconPath: null));
    }

    /// <summary>The Steam folder itself and every library path libraryfolders.vdf names.</summary>
    private static IEnumerable<string> SteamLibraries(string? steamPath)
    {
        if (string.IsNullOrEmpty(steamPath)) yield break;
        var root = steamPath.Replace('/', '\\');
        yield return root;
        var folders = Path.Combine(root, "steamapps", "libraryfolders.vdf");
        if (!File.Exists(folders)) yield break;
        foreach (Match match in KeyValue().Matches(File.ReadAllText(folders)))
        {
            if (match.Groups[1].Value == "path")
                yield return match.Groups[2].Value.Replace(@"\\", @"\");
        }
    }

    /// <summary>The top-level quoted key/value pairs of a Steam .acf/.vdf file; later keys do not replace earlier ones.</summary>
    private static Dictionary<string, string> Values(string path)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in KeyValue().Matches(File.ReadAllText(path)))
            values.TryAdd(match.Groups[1].Value, match.Groups[2].Value.Replace(@"\\", @"\"));
        return values;
    }

    private static IEnumerable<(string AppName, string? DisplayName, string InstallLocation)> EpicManifests(string? programData)
    {
        var manifests = programData is null ? null : Path.Combine(programData, "Epic", "EpicGamesLauncher", "Data", "Manifests");
        if (manifests is null || !Directory.Exists(manifests)) yield break;
        foreach (var file in Directory.EnumerateFiles(manifests, "*.item"))
        {
            JsonElement item;
            try
            {
                item = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
            }
            catch (JsonException)
            {
                continue;
            }
            if (item.TryGetProperty("AppName", out var app) && item.TryGetProperty("InstallLocation", out var location)
                && app.GetString() is { } appName && location.GetString() is { } installLocation)
            {
                yield return (appName, item.TryGetProperty("DisplayName", out var display) ? display.GetString() : null, installLocation);
            }
        }
    }

    private static string Parent(string? path) =>
        path is null ? string.Empty : Path.GetDirectoryName(path.TrimEnd('\\', '/')) ?? string.Empty;
}
