namespace EvraFen.Bench.Model;

/// <summary>
/// Detail payload for the Frames (Perfmon) section. <see cref="CpuBusyMeanMs"/> and <see cref="GpuBusyMeanMs"/>
/// are optional: they need counters some systems don't expose, and the spec keeps them optional rather than
/// making a hard claim about the Display Driver.
/// </summary>
public sealed record FramesDetail(
    int Frames,
    int Dropped,
    double? CpuBusyMeanMs,
    double? GpuBusyMeanMs,
    string Bottleneck,
    IReadOnlyList<HistogramBucket> FrameTimeHistogram) : BenchDetail;
