using EvraFen.Bench.Analysis;

namespace EvraFen.Tests;

public class BenchAnalysisTests
{
    [Fact]
    public void Welch_separates_distinct_series_and_needs_two_values_a_side()
    {
        double[] before = [10.0, 10.2, 9.9, 10.1, 10.0];
        double[] after = [8.0, 8.1, 7.9, 8.2, 8.0];
        Assert.True(Statistics.WelchPValue(before, after) < 0.01);
        Assert.Null(Statistics.WelchPValue([1.0], after));
        Assert.Equal(2.0, Statistics.Percentile([1.0, 2.0, 3.0], 50));
    }
}
