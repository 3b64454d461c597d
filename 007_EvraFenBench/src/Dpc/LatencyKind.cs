namespace EvraFen.Bench.Dpc;

/// <summary>Which of the two latency figures a collection is judged by (§16.1).</summary>
public enum LatencyKind
{
    Dpc,
    Isr,
}
