/*
 * Classifies an executable's file name as not-a-game with two separate checks. The first is a
 * case-insensitive substring scan against helper markers, and the second is an exact
 * case-insensitive match against whole program names. IsNotAGame runs the substring check first
 * and falls back to the name set, so a hit on either rejects the file. Both tables are static, and
 * neither method keeps state.
 */
namespace EvraFen.Core.Model;

/// <summary>
/// Decides which executables in a game folder are the game itself and which are setup/crash/
/// uninstaller noise.
/// <para>
/// The list is deliberately conservative: it only rejects executables whose name carries an
/// unmistakable non-game marker. Everything else is offered, because the user can always pick
/// manually.
/// </para>
/// </summary>
public static class GameExecutables
{
    /// <summary>
    /// Substrings that mark an executable as something that is not the game.
    /// Matched case-insensitively against the file name.
    /// </summary>
    private static readonly string[] HelperMarkers =
    [
        "crash", "report", "unins", "setup", "install", "redist", "vc_", "vcredist",
        "dxsetup", "dotnet", "prereq", "helper", "easyanticheat", "eac_", "battleye",
        "beservice", "cefprocess", "webhelper", "updater", "patcher", "bootstrapper",
        "launcherhelper", "touchup", "cleanup", "benchmark", "editor", "server",
        "dedicated", "uploader", "bugsplat", "handler"
    ];

    /// <summary>
    /// Whole programs rather than helper conventions: executables that share a folder with game content
    /// but are not games themselves, such as Wallpaper Engine's front-end and engine. Matched
    /// case-insensitively against the full file name.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> Programs = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "wallpaperui.exe",
        "wallpaper32.exe",
        "wallpaper64.exe",
    };

    /// <summary>True if the file name contains a known helper marker.</summary>
    public static bool IsHelper(string fileName)
    {
        // The markers are all lowercase and string.Contains(string) compares ordinally, so
        // lowering first makes the match case-insensitive; a null name throws here.
        var name = fileName.ToLowerInvariant();
        // Any stops at the first marker found: "EasyAntiCheat_Setup.exe" becomes
        // "easyanticheat_setup.exe" and hits "setup"; an empty name contains no marker and yields
        // false.
        return System.Linq.Enumerable.Any(HelperMarkers, name.Contains);
    }

    /// <summary>
    /// True when the executable is not the game and must not be offered as a launch target: either a
    /// recognisable helper, or one of the known whole programs.
    /// </summary>
    public static bool IsNotAGame(string fileName)
    {
        // The set lookup only matches a bare file name with extension, such as "Wallpaper64.exe"
        // in any case; a full path will not match it, though the substring check still applies.
        return IsHelper(fileName) || Programs.Contains(fileName);
    }
}
