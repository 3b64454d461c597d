namespace EvraFen.Bench.Model;

/// <summary>Top consumers named by the Idle section: private working set per correlatable process, descending.</summary>
public sealed record ProcessMemory(string Name, long PrivateBytes);

/// <summary>
/// Ordered by PrivateBytes descending, so the first entry is the largest consumer.
/// </summary>
public sealed record IdleDetail(IReadOnlyList<ProcessMemory> TopPrivateMemory) : BenchDetail;
