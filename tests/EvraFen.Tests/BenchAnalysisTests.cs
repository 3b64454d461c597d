using EvraFen.Bench.Analysis;
using EvraFen.Bench.Model;
using EvraFen.Bench.Storage;

namespace EvraFen.Tests;

public class BenchAnalysisTests
{
    private static readonly Metric Latency = new("dpc.max_us", 0, "µs", MetricDirection.LowerIsBetter);

    [Fact]
    public void Welch_separates_distinct_series_and_needs_two_values_a_side()
    {
        double[] before = [10.0, 10.2, 9.9, 10.1, 10.0];
        double[] after = [8.0, 8.1, 7.9, 8.2, 8.0];
        Assert.True(Statistics.WelchPValue(before, after) < 0.01);
        Assert.Null(Statistics.WelchPValue([1.0], after));
        Assert.Equal(2.0, Statistics.Percentile([1.0, 2.0, 3.0], 50));
    }

    [Theory]
    [InlineData(new[] { 10.0, 10.2 }, new[] { 8.0, 8.1, 7.9 }, Verdict.Indicative)]
    [InlineData(new[] { 10.0, 10.4, 9.8, 10.1 }, new[] { 10.1, 9.9, 10.3, 10.0 }, Verdict.WithinNoise)]
    [InlineData(new[] { 10.0, 10.2, 9.9, 10.1 }, new[] { 8.0, 8.1, 7.9, 8.2 }, Verdict.Improved)]
    [InlineData(new[] { 8.0, 8.1, 7.9, 8.2 }, new[] { 10.0, 10.2, 9.9, 10.1 }, Verdict.Regressed)]
    public void Comparison_needs_three_runs_a_side_and_a_significant_change_in_the_metric_direction(
        double[] baseline, double[] after, Verdict expected)
    {
        Assert.Equal(expected, BenchComparer.Compare(Latency.Key, baseline, after, Latency).Verdict);
    }

    [Fact]
    public void A_significant_change_inside_the_baseline_noise_floor_is_within_noise()
    {
        double[] baseline = [0, 10, 10, 10, 10, 10, 10, 10, 10, 20];
        double[] after = [15, 15, 15, 15, 15, 15, 15, 15, 15, 15.1];

        var comparison = BenchComparer.Compare(Latency.Key, baseline, after, Latency);

        Assert.True(comparison.PValue < BenchComparer.Alpha);
        Assert.Equal(20, comparison.NoiseFloor);
        Assert.Equal(Verdict.WithinNoise, comparison.Verdict);
    }

    [Fact]
    public void Stored_runs_read_back_with_their_detail_and_compare_as_one_series()
    {
        var directory = Path.Combine(Path.GetTempPath(), "evrafen-bench-" + Guid.NewGuid().ToString("N"));
        try
        {
            var store = new BenchStore(directory);
            var start = new DateTimeOffset(2026, 1, 5, 10, 0, 0, TimeSpan.Zero);
            double[] values = [100, 102, 98, 60, 61, 59];
            for (var i = 0; i < values.Length; i++)
            {
                store.Save(Run(i < 3 ? BenchPhase.Baseline : BenchPhase.After, start.AddMinutes(i), values[i]));
            }
            File.WriteAllText(Path.Combine(directory, "foreign.json"), "{\"schema\":\"other/1\"}");

            var (runs, bad) = store.Load();

            Assert.Equal(["foreign.json"], bad);
            Assert.Equal(values, runs.Select(r => r.Metrics[0].Value));
            Assert.IsType<DpcDetail>(runs[0].Detail);
            var group = Assert.Single(BenchSeries.Group(runs));
            Assert.Equal(Verdict.Improved, Assert.Single(group.Comparisons).Verdict);
        }
        finally
        {
            if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
        }
    }

    internal static BenchRun Run(BenchPhase phase, DateTimeOffset at, double value) => new()
    {
        Id = BenchStore.NewId(),
        Kind = BenchKind.Dpc,
        Phase = phase,
        StartedAt = at,
        Metadata = new BenchMetadata { AppVersion = "1.0.0", OsBuild = "22631.4460", OnAcPower = true, UptimeMinutes = 30 },
        Metrics = [Latency with { Value = value }],
        Detail = new DpcDetail(10, 2, [new HistogramBucket(10, 8), new HistogramBucket(null, 4)], [], [], [], 0),
    };
}
