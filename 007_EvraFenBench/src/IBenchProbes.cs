using EvraFen.Bench.Network;

namespace EvraFen.Bench;

/// <summary>
/// The benchmark probes: each measures one scenario.
/// </summary>
public interface IBenchProbes
{
    /// <summary>
    /// DPC / ISR pressure — the DPC latency leg, measured for <paramref name="duration"/>.
    /// </summary>
    Task<BenchResult> DpcAsync(TimeSpan duration, CancellationToken cancellation);

    /// <summary>Frame-time benchmark.</summary>
    Task<BenchResult> FramesAsync(string processName, TimeSpan duration, CancellationToken cancellation);

    /// <summary>The ping targets a network benchmark measures.</summary>
    IReadOnlyList<PingTarget> NetworkTargets(IEnumerable<string> publicAddresses);

    /// <summary>Network benchmark against <paramref name="targets"/>.</summary>
    Task<BenchResult> NetworkAsync(IReadOnlyList<PingTarget> targets, int count, CancellationToken cancellation);

    /// <summary>Boot-time benchmark.</summary>
    BenchResult Boot(int maxBoots);

    /// <summary>Idle benchmark.</summary>
    Task<BenchResult> IdleAsync(int? startupItems, CancellationToken cancellation);
}
