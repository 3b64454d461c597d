namespace EvraFen.Core.Cleaning;


/// <summary>
/// The folders the cleaning catalogue points at.
/// </summary>
/// <param name="UserTemp">The per-user temp folder.</param>
/// <param name="LocalAppData">Local Application Data for the current user.</param>
/// <param name="RoamingAppData">Roaming Application Data for the current user.</param>
/// <param name="WindowsDirectory">The Windows system folder.</param>
/// <param name="ProgramData">The shared <c>ProgramData</c> folder.</param>
/// <param name="SteamFolder">Where Steam keeps its program files.</param>
public sealed record CleanerPaths(
    string UserTemp,
    string LocalAppData,
    string RoamingAppData,
    string WindowsDirectory,
    string ProgramData,
    string SteamFolder);
