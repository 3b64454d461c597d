using EvraFen.Bench.Network;

namespace EvraFen.Bench;

/// <summary>
/// The benchmark probes (design §4.1, §16): each measures one scenario.
/// </summary>
public interface IBenchProbes
{
    /// <summary>
    /// DPC / ISR pressure — the DPC latency leg (design §16.1), measured for <paramref name="duration"/>.
    /// </summary>
    Task<BenchResult> DpcAsync(TimeSpan duration, CancellationToken cancellation);

    /// <summary>Frame-time benchmark (design §16.2).</summary>
    Task<BenchResult> FramesAsync(string processName, TimeSpan duration, CancellationToken cancellation);

    /// <summary>The ping targets a network benchmark measures (design §16.3).</summary>
    IReadOnlyList<PingTarget> NetworkTargets(IEnumerable<string> publicAddresses);

    /// <summary>Network benchmark against <paramref name="targets"/> (design §16.3).</summary>
    Task<BenchResult> NetworkAsync(IReadOnlyList<PingTarget> targets, int count, CancellationToken cancellation);

    /// <summary>Boot-time benchmark (design §16.4).</summary>
    BenchResult Boot(int maxBoots);

    /// <summary>Idle benchmark (design §16.5).</summary>
    Task<BenchResult> IdleAsync(int? startupItems, CancellationToken cancellation);
}
