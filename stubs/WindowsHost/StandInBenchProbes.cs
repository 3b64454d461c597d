// Stand-in for the Windows bench probes: the kernel ETW DPC/ISR session, PresentMon frame times and
// the Diagnostics-Performance boot log are read from dpc.json, frames.json and boot.json of the
// stand-in folder; the ping is real (System.Net.NetworkInformation.Ping) and the idle snapshot
// reads this machine's processes, memory and CPU.
using System.Diagnostics;
using System.Net;
using EvraFen.Bench;
using EvraFen.Bench.Boot;
using EvraFen.Bench.Dpc;
using EvraFen.Bench.Frames;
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

    /// <summary>The frames stored for the process (by name, without case) stand for PresentMon's capture.</summary>
    public Task<BenchResult> FramesAsync(string processName, TimeSpan duration, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        var frames = folder.ReadMap<List<PresentMon.Frame>>("frames.json").GetValueOrDefault(processName)
            ?? throw new InvalidOperationException($"No frame of {processName} is stored (frames.json of the Windows stand-in).");
        var (metrics, detail) = PresentMon.Summarize(frames);
        return Task.FromResult(new BenchResult(metrics, detail));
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

    /// <summary>
    /// This machine: CPU busy over IdleBench.CpuSample (/proc/stat), commit charge and available
    /// memory (/proc/meminfo), its processes, and the running services of the stand-in.
    /// </summary>
    public async Task<BenchResult> IdleAsync(int? startupItems, CancellationToken cancellation)
    {
        var (busy0, total0) = CpuTimes();
        await Task.Delay(IdleBench.CpuSample, cancellation).ConfigureAwait(false);
        var (busy1, total1) = CpuTimes();
        var cpu = total1 > total0 ? Math.Clamp(100.0 * (busy1 - busy0) / (total1 - total0), 0, 100) : 0;

        var memory = StandInMemoryLists.MemInfo();
        if (!memory.TryGetValue("Committed_AS", out var committed) || !memory.TryGetValue("MemAvailable", out var available))
            throw new InvalidOperationException("This machine's memory cannot be read (/proc/meminfo).");

        var (metrics, detail) = IdleBench.Build(cpu, committed, available, Processes(), services.Running(), startupItems);
        return new BenchResult(metrics, detail);
    }

    /// <summary>Busy and total jiffies of all CPUs; idle and I/O wait count as not busy.</summary>
    private static (long Busy, long Total) CpuTimes()
    {
        var line = File.ReadLines("/proc/stat").FirstOrDefault(l => l.StartsWith("cpu ", StringComparison.Ordinal))
            ?? throw new InvalidOperationException("This machine's CPU times cannot be read (/proc/stat).");
        var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(long.Parse).ToArray();
        var total = fields.Sum();
        return (total - fields[3] - (fields.Length > 4 ? fields[4] : 0), total);
    }

    private static List<ProcessSummary> Processes()
    {
        var processes = new List<ProcessSummary>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    processes.Add(new ProcessSummary(process.ProcessName, (uint)process.Threads.Count, (uint)process.HandleCount, process.PrivateMemorySize64));
                }
                catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // The process ended while it was read.
                }
            }
        }

        return processes;
    }
}
