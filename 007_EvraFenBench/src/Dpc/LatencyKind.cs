namespace EvraFen.Bench.Dpc;

/// <summary>Which of the two latency figures a collection is judged by.</summary>
public enum LatencyKind
{
    Dpc,
    Isr,
}
