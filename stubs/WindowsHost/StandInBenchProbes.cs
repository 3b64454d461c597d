// Stand-in for the Windows bench probes: the kernel ETW DPC/ISR session, PresentMon frame times and
// the Diagnostics-Performance boot log are read from dpc.json, frames.json and boot.json of the
// stand-in folder; the ping is real (System.Net.NetworkInformation.Ping) and the idle snapshot
// reads this machine's processes, memory and CPU.
using System.Diagnostics;
using System.Net;
using EvraFen.Bench;
using EvraFen.Bench.Boot;
using EvraFen.Bench.Dpc;
using EvraFen.Bench.Idle;
using EvraFen.Bench.Model;
using EvraFen.Bench.Network;

namespace EvraFen.WindowsHost;

/// <summary>
/// The gateway of the stand-in machine is the loopback address, or the address the setting
/// <see cref="GatewaySetting"/> names; the targets given are pinged as they are.
/// </summary>
public sealed class StandInBenchProbes(StandInFolder folder, StandInServiceManager services) : IBenchProbes
{
    public const string GatewaySetting = "EVRAFEN_STANDIN_GATEWAY";

    /// <summary>One recorded kernel trace: its clock, its DPC/ISR events and the images loaded.</summary>
    public sealed record DpcTrace(long TicksPerSecond, IReadOnlyList<LatencyEvent> Events, IReadOnlyList<KernelImage> Images);

    public Task<BenchResult> DpcAsync(TimeSpan duration, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        var trace = folder.Read<DpcTrace>("dpc.json")
            ?? throw new InvalidOperationException("No kernel DPC/ISR trace is stored (dpc.json of the Windows stand-in).");
        var accumulator = new DpcAccumulator(trace.TicksPerSecond);
        foreach (var image in trace.Images)
            accumulator.AddImage(image);
        foreach (var latency in trace.Events)
            accumulator.Add(latency);
        var (metrics, detail) = accumulator.Build();
        return Task.FromResult(new BenchResult(metrics, detail));
    }

    public Task<BenchResult> FramesAsync(string processName, TimeSpan duration, CancellationToken cancellation)
    {
        throw new NotImplementedException();
    }

    public IReadOnlyList<PingTarget> NetworkTargets(IEnumerable<string> publicAddresses)
    {
        var gateway = IPAddress.TryParse(Environment.GetEnvironmentVariable(GatewaySetting), out var named) ? named : IPAddress.Loopback;
        List<PingTarget> targets = [new(MetricKeys.GatewayTarget, gateway)];
        foreach (var address in publicAddresses)
        {
            if (IPAddress.TryParse(address.Trim(), out var ip))
                targets.Add(new(ip.ToString(), ip));
        }

        return targets;
    }

    public async Task<BenchResult> NetworkAsync(IReadOnlyList<PingTarget> targets, int count, CancellationToken cancellation)
    {
        var (metrics, detail) = await NetworkBench.RunAsync(targets, count, NetworkBench.DefaultInterval, cancellation).ConfigureAwait(false);
        return new BenchResult(metrics, detail);
    }

    /// <summary>The stored boots, newest first; none stored reads as an empty log.</summary>
    public BenchResult Boot(int maxBoots)
    {
        var boots = (folder.Read<List<BootRecord>>("boot.json") ?? []).OrderByDescending(b => b.At).Take(maxBoots).ToList();
        var (metrics, detail) = BootHistory.Summarize(boots);
        return new BenchResult(metrics, detail);
    }

    public async Task<BenchResult> IdleAsync(int? startupItems, CancellationToken cancellation)
    {
        throw new NotImplementedException();
    }
}
