namespace EvraFen.Core.Licensing;

/// <summary>
/// The outcome of checking the installed product key.
/// </summary>
public sealed record LicenseCheck(LicenseState State, LicenseInfo? Info);
