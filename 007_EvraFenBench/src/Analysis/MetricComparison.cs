namespace EvraFen.Bench.Analysis;

/// <summary>
/// One metric, both sides summarised, and the decision between them.
/// <c>null</c> fields mean <em>not measured</em>, never zero.
/// </summary>
public sealed record MetricComparison(
    string Key,
    string Unit,
    Model.MetricDirection Direction,
    int BaselineRuns,
    int AfterRuns,
    double BaselineMean,
    double AfterMean,
    double Delta,
    double? DeltaPercent,
    double NoiseFloor,
    double? PValue,
    Verdict Verdict);
