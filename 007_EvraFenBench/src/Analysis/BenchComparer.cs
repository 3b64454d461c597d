using EvraFen.Bench.Model;

namespace EvraFen.Bench.Analysis;

/// <summary>
/// Compares a baseline against an after-optimization series. The comparison runs
/// exactly when both series exist; the verdict rule is the one in the design, unchanged.
/// </summary>
public static class BenchComparer
{
    /// <summary>Below this many repetitions a verdict is indicative only.</summary>
    public const int MinimumRuns = 3;

    /// <summary>The significance level for declaring an improvement or regression.</summary>
    public const double Alpha = 0.05;

    /// <summary>
    /// Compare every metric present in both series: count, mean, percentage change, baseline noise
    /// and the Welch t-test verdict.
    /// </summary>
    public static IReadOnlyList<MetricComparison> Compare(IReadOnlyList<BenchRun> baseline, IReadOnlyList<BenchRun> after)
    {
        // Only keys present in both series are compared, matched by exact ordinal string equality;
        // a metric missing from either side produces no comparison.
        var keys = baseline.SelectMany(r => r.Metrics).Select(m => m.Key)
            .Intersect(after.SelectMany(r => r.Metrics).Select(m => m.Key), StringComparer.Ordinal);

        var results = new List<MetricComparison>();
        foreach (var key in keys)
        {
            var before = Values(baseline, key);
            var now = Values(after, key);
            // Unit and direction come from the first baseline metric with this key, so that metric
            // is taken as defining how the whole series is read.
            var template = Template(baseline, key);
            results.Add(Compare(key, before, now, template));
        }
        return results;
    }

    /// <summary>Compare one metric given its per-run value lists.</summary>
    public static MetricComparison Compare(string key, IReadOnlyList<double> baseline, IReadOnlyList<double> after, Metric template)
    {
        double baselineMean = Statistics.Mean(baseline);
        double afterMean = Statistics.Mean(after);
        double delta = afterMean - baselineMean;
        // The percentage is null when the baseline mean is zero; dividing by its absolute value
        // keeps the sign of delta even for negative baselines, e.g. -10 to -8 gives +20%.
        double? percent = baselineMean != 0 ? delta / Math.Abs(baselineMean) * 100 : null;

        // Noise: the range of the baseline series.
        double noise = baseline.Count == 0 ? 0 : baseline.Max() - baseline.Min();

        // The p-value is null when either side has fewer than two values; the pattern below then
        // fails, so such a metric can only be indicative or within noise.
        double? p = Statistics.WelchPValue(baseline, after);
        Verdict verdict;
        // The run-count check comes before significance, so a tiny p-value from two runs still
        // yields Indicative.
        if (baseline.Count < MinimumRuns || after.Count < MinimumRuns)
        {
            verdict = Verdict.Indicative;
        }
        else if (p is < Alpha && Math.Abs(delta) > noise)
        {
            bool improved = template.Direction == MetricDirection.LowerIsBetter ? delta < 0 : delta > 0;
            verdict = improved ? Verdict.Improved : Verdict.Regressed;
        }
        else
        {
            verdict = Verdict.WithinNoise;
        }

        return new MetricComparison(key, template.Unit, template.Direction, baseline.Count, after.Count,
            baselineMean, afterMean, delta, percent, noise, p, verdict);
    }

    /// <summary>
    /// Non-finite values are dropped, so counts can be smaller than the number of runs.
    /// </summary>
    private static List<double> Values(IReadOnlyList<BenchRun> runs, string key)
        => [.. runs.SelectMany(r => r.Metrics).Where(m => m.Key == key && double.IsFinite(m.Value)).Select(m => m.Value)];

    private static Metric Template(IReadOnlyList<BenchRun> runs, string key)
        => runs.SelectMany(r => r.Metrics).First(m => m.Key == key);
}
