namespace EvraFen.Hardware.Detection;
/// <summary>
/// Where the game's install folders come from: the Steam path, the ProgramData folder, and
/// providers for the GOG and Ubisoft install entries.
/// </summary>
internal sealed partial record GameSources(
    string? SteamPath,
    string? ProgramData,
    // (registry key name, DisplayName, InstallLocation, UninstallString)
    Func<IReadOnlyList<(string Key, string? DisplayName, string? InstallLocation, string? UninstallString)>> Gog,
    // (registry key name, InstallDir)
    Func<IReadOnlyList<(string Key, string? InstallDir)>> Ubisoft);
