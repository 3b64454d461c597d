namespace EvraFen.Core.Engine;

/// <summary>The outcome of applying ONE action. Failure is just another ActionReport, not an
/// exception.</summary>
/// <param name="Index">The action's position in its tweak's list.</param>
/// <param name="Target">Human-friendly description of what the action touches.</param>
/// <param name="Before">Pre-formatted value before the action.</param>
/// <param name="After">Pre-formatted value after the action.</param>
public sealed record ActionReport(int Index, string Target, string Before, string After,
    ActionOutcome Outcome, string? Error = null);
