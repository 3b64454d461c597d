namespace EvraFen.Bench.Model;

/// <summary>The time one driver module spent in DPC and ISR routines over a run.</summary>
public sealed record ModuleLatency(string Module, long Count, double TotalMicroseconds, double MaxMicroseconds);

/// <summary>
/// Detail payload for the DPC/ISR section: event counts, histograms in microseconds, the modules
/// with the most time in total and with the longest single routine, and the events discarded as
/// implausible.
/// </summary>
public sealed record DpcDetail(
    long DpcCount,
    long IsrCount,
    IReadOnlyList<HistogramBucket> DpcHistogram,
    IReadOnlyList<HistogramBucket> IsrHistogram,
    IReadOnlyList<ModuleLatency> TopByTotal,
    IReadOnlyList<ModuleLatency> TopByMax,
    long Discarded) : BenchDetail;
