/*
 * The machine's score, read from the audited catalog: a tweak counts when it matters to this
 * machine, and passes when it is in place (already optimal or applied) without drift. The
 * Performance axis carries those counts; the global score is its value, or none while nothing
 * counts.
 */
using EvraFen.Core.Engine;

namespace EvraFen.App.Services;

/// <summary>The axes of the score radar.</summary>
public enum ScoreAxis
{
    Performance,
}

/// <summary>Scores a machine snapshot.</summary>
public static class ScoreCalculator
{
    public static ScoreCard Compute(MachineState state)
    {
        var drifted = state.Audit.Drift.Select(d => d.TweakId).ToHashSet(StringComparer.Ordinal);
        var relevant = state.Audit.Catalog.Tweaks.Where(IsRelevant).ToList();
        var passed = relevant.Count(t => IsInPlace(t, drifted));
        int? value = relevant.Count == 0 ? null : 100 * passed / relevant.Count;
        return new ScoreCard([new AxisScore(ScoreAxis.Performance, value, passed, relevant.Count)], value);
    }

    /// <summary>A tweak that matters to this machine: to apply, or already in place.</summary>
    public static bool IsRelevant(PlannedTweak tweak) =>
        tweak.Kind is PertinenceKind.Pertinent or PertinenceKind.AlreadyOptimal or PertinenceKind.AlreadyApplied;

    /// <summary>In place and not drifted since.</summary>
    public static bool IsInPlace(PlannedTweak tweak, IReadOnlySet<string> drifted) =>
        tweak.Kind is PertinenceKind.AlreadyOptimal or PertinenceKind.AlreadyApplied
        && !drifted.Contains(tweak.Definition.Id);
}
