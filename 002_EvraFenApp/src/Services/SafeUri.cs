/*
 * Checks links and game launch descriptions before they are used. TryValidate accepts only
 * absolute https or ms-settings URIs. TryValidateLaunch passes store links through unchanged only
 * if they match one of three fixed patterns. It accepts shortcuts and executables only when they
 * are existing, fully qualified, non-UNC local files with the right extension, and returns them as
 * a full path. Shortcuts must also lie in a Start menu or desktop folder.
 */
using System.IO;
using EvraFen.Core.Model;

namespace EvraFen.App.Services;

/// <summary>Accepts only HTTPS or settings links and known, local game launch targets.</summary>
public static partial class SafeUri
{
    public static bool TryValidate(string? text, out Uri? uri)
    {
        uri = null;
        // Blank or relative text fails here.
        if (string.IsNullOrWhiteSpace(text) || !Uri.TryCreate(text, UriKind.Absolute, out var candidate)) return false;
        if (candidate.Scheme is not ("https" or "ms-settings")) return false;
        uri = candidate;
        return true;
    }
    public static bool TryValidateLaunch(GameLaunch? launch, out string argument)
    {
        argument = string.Empty;
        if (launch is null || string.IsNullOrWhiteSpace(launch.Target)) return false;
        var target = launch.Target;
        switch (launch.Kind)
        {
            // A Uri launch that fails every pattern falls through to default and is rejected.
            case GameLaunchKind.Uri when SteamLink().IsMatch(target) || EpicLink().IsMatch(target) || UbisoftLink().IsMatch(target):
                argument = target;
                return true;
            // Break leads to the full-path normalisation below rather than returning the raw
            // target.
            case GameLaunchKind.Shortcut when IsLocalFile(target, ".lnk") && ShortcutFolders().Any(folder => IsInside(target, folder)):
                break;
            case GameLaunchKind.Executable when IsLocalFile(target, ".exe"):
                break;
            default:
                return false;
        }
        argument = Path.GetFullPath(target);
        return true;
    }
    /// <summary>
    /// The double-backslash check rejects UNC paths, and the file must exist when it is checked.
    /// </summary>
    private static bool IsLocalFile(string path, string extension) => Path.IsPathFullyQualified(path)
        && !path.StartsWith("\\\\", StringComparison.Ordinal)
        && string.Equals(Path.GetExtension(path), extension, StringComparison.OrdinalIgnoreCase)
        && File.Exists(path);
    /// <summary>
    /// Adding a trailing separator keeps "C:\Apps" from matching "C:\AppsX\game.lnk". Empty folder
    /// paths, which come from unavailable special folders, never match.
    /// </summary>
    private static bool IsInside(string path, string folder) => folder.Length > 0 && Path.GetFullPath(path).StartsWith(folder.TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase);
    private static IEnumerable<string> ShortcutFolders() => [
        Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
        Environment.GetFolderPath(Environment.SpecialFolder.Programs),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
    ];
    [System.Text.RegularExpressions.GeneratedRegex("^steam://rungameid/\\d{1,10}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex SteamLink();
    [System.Text.RegularExpressions.GeneratedRegex("^com\\.epicgames\\.launcher://apps/[A-Za-z0-9._%-]{1,200}\\?action=launch&silent=true$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex EpicLink();
    [System.Text.RegularExpressions.GeneratedRegex("^uplay://launch/\\d{1,10}/0$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex UbisoftLink();
}
