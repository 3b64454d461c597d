using EvraFen.Core.Abstractions;

namespace EvraFen.Core.Engine;

/// <summary>The restore point state: the outcome, the latest point, whether it is recent,
/// and a detail text.</summary>
public sealed record RestorePointStatus(RestorePointOutcome Outcome,
    RestorePointInfo? Latest, bool Recent, string Detail);
