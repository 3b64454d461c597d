using EvraFen.Bench.Model;

namespace EvraFen.Bench.Analysis;

/// <summary>
/// Forms and compares bench series: groups a session's runs into one series per
/// <see cref="BenchKind"/> × target.
/// </summary>
public static class BenchSeries
{
    /// <summary>
    /// Group a session's runs into one series per bench (a kind × target pair), each with its
    /// comparison and what differed between its baseline and after-optimization series.
    /// </summary>
    public static IReadOnlyList<BenchGroup> Group(IEnumerable<BenchRun> runs)
    {
        var groups = new List<BenchGroup>();
        // Only frame benches are split by target, compared case-insensitively; other kinds use a
        // null target so all their runs form one group.
        foreach (var g in runs.GroupBy(r => (r.Kind, Target: r.Kind == BenchKind.Frames ? r.Target?.ToLowerInvariant() : null))
            .OrderBy(g => g.Key.Kind))
        {
            // The baseline series has no lower time bound; its oldest run then bounds the after
            // series.
            var baseline = Latest(g.Where(r => r.Phase == BenchPhase.Baseline), DateTimeOffset.MinValue);
            // After-runs started before the chosen baseline series are ignored, so a baseline
            // retaken later drops stale after-runs.
            var since = baseline.Count > 0 ? baseline[0].StartedAt : DateTimeOffset.MinValue;
            var after = Latest(g.Where(r => r.Phase == BenchPhase.After), since);

            IReadOnlyList<MetricComparison> comparisons = baseline.Count > 0 && after.Count > 0
                ? BenchComparer.Compare(baseline, after)
                : Array.Empty<MetricComparison>();

            // The environment of the newest baseline run is the reference that the newest after
            // run is checked against.
            var environment = baseline.Count > 0 ? baseline[^1].Metadata : null;
            var differences = baseline.Concat(after).SelectMany(r => r.Warnings)
                .Concat(after.Count > 0 ? BenchConditions.Check(after[^1].Metadata, environment) : Array.Empty<PreconditionCode>())
                .Distinct().Order().ToList();

            // The displayed target keeps the original casing of the group's first run, while
            // grouping used lowercase.
            var target = g.Key.Kind == BenchKind.Frames ? g.First().Target : null;
            groups.Add(new BenchGroup(g.Key.Kind, target, baseline, after, comparisons, differences));
        }
        return groups;
    }

    /// <summary>A named metric's value in the newest run of the given kind that has it, for the dashboard.</summary>
    public static Metric? Latest(IEnumerable<BenchRun> runs, BenchKind kind, string key)
        => runs.Where(r => r.Kind == kind).OrderByDescending(r => r.StartedAt)
            .Select(r => r.Metrics.FirstOrDefault(m => m.Key == key))
            .FirstOrDefault(m => m is not null);

    /// <summary>The series' runs: the newest run and the directly preceding ones with the same tweaks hash, oldest first.</summary>
    private static List<BenchRun> Latest(IEnumerable<BenchRun> runs, DateTimeOffset since)
    {
        // Runs exactly at the bound are kept, so the baseline's first run time itself does not
        // exclude an after run.
        var ordered = runs.Where(r => r.StartedAt >= since).OrderByDescending(r => r.StartedAt).ToList();
        if (ordered.Count == 0)
        {
            return [];
        }
        string hash = ordered[0].Metadata.TweaksHash;
        // The series stops at the first older run with a different tweaks hash; older runs with
        // the same hash beyond that gap are excluded.
        return [.. ordered.TakeWhile(r => r.Metadata.TweaksHash == hash).Reverse()];
    }
}
