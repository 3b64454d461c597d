namespace EvraFen.Hardware.Detection;

/// <summary>
/// Where installed games live outside any vendor process: the Steam path, ProgramData,
/// and the GOG and Ubisoft entry lists, shared by every detector that needs them.
/// </summary>
internal sealed partial record GameSources
{
    /// <summary>Xbox game folders; none by default.</summary>
    public Func<IReadOnlyList<string>> XboxFolders { get; init; } = () => Array.Empty<string>();
}
