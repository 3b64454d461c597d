namespace EvraFen.Core.Model;

/// <summary>
/// An installed game and where it lives.
/// </summary>
/// <param name="Id">Stable within its launcher.</param>
/// <param name="Launcher">Which launcher reported it.</param>
/// <param name="Name">The launcher's own display name — data, never a UI string, so never translated.</param>
/// <param name="InstallPath">Absolute install folder.</param>
/// <param name="Executables">The game itself, not setup, crash report, updater or uninstaller noise.</param>
/// <param name="Launch">How this game is started — see <see cref="GameLaunch"/>.</param>
/// <param name="ImagePath">The game's picture, or <c>null</c> when there is none.</param>
/// <param name="IconPath">The game's icon, or <c>null</c> when there is none.</param>
public sealed partial record InstalledGame(
    string Id,
    GameLauncher Launcher,
    string Name,
    string InstallPath,
    IReadOnlyList<string> Executables,
    GameLaunch Launch,
    string? ImagePath,
    string? IconPath);
