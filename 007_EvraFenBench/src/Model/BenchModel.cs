namespace EvraFen.Bench.Model;

/// <summary>What a benchmark run measures.</summary>
public enum BenchKind
{
    Dpc,
    Frames,
    Network,
    Boot,
    Idle,
}

/// <summary>
/// Binary on purpose: a run is a baseline (no manipulation) or an after-optimization repeat. The
/// conditions recorded with every run carry the actual detail.
/// </summary>
public enum BenchPhase
{
    Baseline,
    After,
}
