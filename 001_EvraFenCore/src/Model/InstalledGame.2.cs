using System.Collections.Generic;

namespace EvraFen.Core.Model
{
    /// <summary>Metadane zainstalowanej gry.</summary>
    public sealed record InstalledGame(
        string Id,
        GameLauncher Launcher,
        string Name,
        string InstallPath,
        IReadOnlyList<string> Executables,
        GameLaunch Launch,
        string ImagePath,
        string IconPath);
}
