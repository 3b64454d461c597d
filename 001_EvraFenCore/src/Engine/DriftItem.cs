using EvraFen.Core.Model;

namespace EvraFen.Core.Engine;

/// <summary>
/// What a preview says about one staged snapshot versus the live system — DATA_CONTRACTS §3.3.
/// </summary>
public sealed record DriftItem(
    string TweakId,
    int ActionIndex,
    string? Target,
    DriftKind Kind,
    string? Original,
    string? Applied,
    string? Current);
