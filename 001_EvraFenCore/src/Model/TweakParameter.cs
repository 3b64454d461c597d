namespace EvraFen.Core.Model;

/// <summary>
/// A value a tweak needs from the user. Choices lists the allowed values of a Choice parameter
/// and is empty otherwise; DefaultSource names where a missing value is taken from (e.g.
/// "gameLibraries"), or is null when there is no default.
/// </summary>
public sealed record TweakParameter(
    string Name,
    TweakParameterKind Kind,
    IReadOnlyList<string> Choices,
    string? DefaultSource);
