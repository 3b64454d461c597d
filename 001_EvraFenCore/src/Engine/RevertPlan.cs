using System.Collections.Generic;
using System.Linq;
using EvraFen.Core.Journaling;
using EvraFen.Core.Model;

namespace EvraFen.Core.Engine;

/// <summary>
/// Result of planning a batch revert: one entry per applied tweak.
/// </summary>
/// <param name="Items">One entry per applied tweak.</param>
public sealed record RevertPlan(IReadOnlyList<RevertItem> Items);

/// <summary>One applied tweak inside a <see cref="RevertPlan"/>.</summary>
/// <param name="Instance">The journaled application being reverted.</param>
/// <param name="Definition">
/// The catalog entry it was applied with, or null when none is known.
/// </param>
/// <param name="Actions">One planned entry per action in the recipe.</param>
public sealed record RevertItem(
    TweakInstance Instance,
    TweakDefinition? Definition,
    IReadOnlyList<RevertActionPlan> Actions);

/// <summary>One recipe action inside a <see cref="RevertItem"/>.</summary>
/// <param name="Index">0-based position in the recipe.</param>
/// <param name="Target">What the action touches.</param>
/// <param name="Original">The pre-apply snapshot, or null.</param>
/// <param name="Applied">The value this application wrote, or null.</param>
/// <param name="Current">Snapshot of the live state, or null.</param>
/// <param name="Prediction">The predicted outcome for this action.</param>
public sealed record RevertActionPlan(
    int Index,
    string Target,
    string? Original,
    string? Applied,
    string? Current,
    RevertPrediction Prediction);

/// <summary>
/// Pending drift question for the UX to ask the user.
/// </summary>
/// <param name="TweakId">The tweak the drift applies to.</param>
/// <param name="Target">What the drifted action touches.</param>
/// <param name="Original">Pre-apply snapshot.</param>
/// <param name="Applied">What the apply wrote.</param>
/// <param name="Current">What is live now.</param>
public sealed record DriftQuestion(
    string TweakId,
    string Target,
    string? Original,
    string? Applied,
    string? Current);

/// <summary>
/// Result of executing a batch revert.
/// </summary>
/// <param name="BatchId">The reverted batch.</param>
/// <param name="Recovery">The shared host-action report.</param>
/// <param name="Tweaks">Per-tweak results.</param>
public sealed record RevertReport(
    string BatchId,
    RecoveryReport Recovery,
    IReadOnlyList<TweakReport> Tweaks)
{
    /// <summary>True when any tweak failed to revert.</summary>
    public bool HasFailures => Tweaks.Any(t => t.Outcome == TweakOutcome.RevertFailed);
}
