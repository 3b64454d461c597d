using EvraFen.Bench.Model;

namespace EvraFen.Bench;

/// <summary>What one probe measured: its metrics and the kind-specific detail.</summary>
public sealed record BenchResult(IReadOnlyList<Metric> Metrics, BenchDetail Detail);
