using EvraFen.Core.Model;

namespace EvraFen.Core.Engine;

/// <summary>How one tweak ended.</summary>
public sealed record TweakReport(string TweakId, TweakOutcome Outcome,
    Activation Activation, IReadOnlyList<ActionReport> Actions, string? Error = null)
{
    /// <summary>Applied, but the tweak still needs an activation step.</summary>
    public bool NeedsActivation => Outcome == TweakOutcome.Committed && Activation != Activation.Immediate;
}

/// <param name="TornTailRepaired">The journal ended with the bytes of a write that never completed.</param>
/// <param name="Recovered">Tweaks resolved during recovery.</param>
public sealed record RecoveryReport(bool TornTailRepaired, IReadOnlyList<TweakReport> Recovered)
{
    /// <summary>The report when there was nothing to recover.</summary>
    public static RecoveryReport None { get; } = new(false, Array.Empty<TweakReport>());
    /// <summary>
    /// True when startup recovery had any effect: a torn journal tail was cut off, or at least one
    /// tweak was resolved. None always yields false, so callers can skip reporting an uneventful
    /// startup.
    /// </summary>
    public bool DidAnything => TornTailRepaired || Recovered.Count > 0;
}
