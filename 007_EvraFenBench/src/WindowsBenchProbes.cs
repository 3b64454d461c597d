using EvraFen.Bench.Boot;
using EvraFen.Bench.Dpc;
using EvraFen.Bench.Frames;
using EvraFen.Bench.Idle;
using EvraFen.Bench.Network;

namespace EvraFen.Bench;

/// <summary>
/// The probes on a Windows machine: the kernel ETW session for DPC/ISR, PresentMon for frame
/// times, ICMP ping, the Diagnostics-Performance boot log and the idle snapshot.
/// </summary>
public sealed class WindowsBenchProbes : IBenchProbes
{
    public async Task<BenchResult> DpcAsync(TimeSpan duration, CancellationToken cancellation)
    {
        var (metrics, detail) = await EtwKernelSession.RunAsync(duration, cancellation).ConfigureAwait(false);
        return new BenchResult(metrics, detail);
    }

    public async Task<BenchResult> FramesAsync(string processName, TimeSpan duration, CancellationToken cancellation)
    {
        var (metrics, detail) = await PresentMon.RunAsync(processName, duration, cancellation).ConfigureAwait(false);
        return new BenchResult(metrics, detail);
    }

    public IReadOnlyList<PingTarget> NetworkTargets(IEnumerable<string> publicAddresses) => NetworkBench.Targets(publicAddresses);

    public async Task<BenchResult> NetworkAsync(IReadOnlyList<PingTarget> targets, int count, CancellationToken cancellation)
    {
        var (metrics, detail) = await NetworkBench.RunAsync(targets, count, NetworkBench.DefaultInterval, cancellation).ConfigureAwait(false);
        return new BenchResult(metrics, detail);
    }

    public BenchResult Boot(int maxBoots)
    {
        var (metrics, detail) = BootHistory.Summarize(BootHistory.Read(maxBoots));
        return new BenchResult(metrics, detail);
    }

    public async Task<BenchResult> IdleAsync(int? startupItems, CancellationToken cancellation)
    {
        var (metrics, detail) = await IdleBench.RunAsync(startupItems, cancellation).ConfigureAwait(false);
        return new BenchResult(metrics, detail);
    }
}
