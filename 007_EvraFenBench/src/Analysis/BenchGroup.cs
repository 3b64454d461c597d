using EvraFen.Bench.Model;

namespace EvraFen.Bench.Analysis;

/// <summary>
/// One bench's comparison: everything in it has the same <see cref="Kind"/> and the same target.
/// </summary>
public sealed record BenchGroup(
    BenchKind Kind,
    string? Target,
    IReadOnlyList<BenchRun> Baseline,
    IReadOnlyList<BenchRun> After,
    IReadOnlyList<MetricComparison> Comparisons,
    IReadOnlyList<PreconditionCode> Differences);
