using EvraFen.Bench.Model;

namespace EvraFen.Bench.Idle;

/// <summary>
/// The idle snapshot: CPU busy over a short sample, commit charge and available
/// memory, the process, thread, handle, service and startup counts, and the largest private
/// memory consumers.
/// </summary>
public static class IdleBench
{
    /// <summary>How long the CPU is sampled.</summary>
    public static readonly TimeSpan CpuSample = TimeSpan.FromSeconds(5);

    /// <summary>How many of the largest consumers the detail names.</summary>
    public const int TopConsumers = 10;

    private const double Megabyte = 1024 * 1024;

    /// <summary>Reads this machine through <see cref="SystemSnapshot"/>.</summary>
    public static async Task<(IReadOnlyList<Metric> Metrics, IdleDetail Detail)> RunAsync(int? startupItems, CancellationToken cancellation)
    {
        var cpu = await SystemSnapshot.CpuBusyPercentAsync(CpuSample, cancellation).ConfigureAwait(false);
        var (committed, available) = SystemSnapshot.Memory();
        return Build(cpu, committed, available, SystemSnapshot.Processes(), SystemSnapshot.RunningServices(), startupItems);
    }

    /// <summary>
    /// The metrics and detail of one snapshot. Without a startup count the startup metric is left
    /// out rather than reported as zero.
    /// </summary>
    public static (IReadOnlyList<Metric> Metrics, IdleDetail Detail) Build(double cpuPercent, ulong committedBytes,
        ulong availableBytes, IReadOnlyList<ProcessSummary> processes, int services, int? startupItems)
    {
        List<Metric> metrics =
        [
            new("idle.cpu_pct", cpuPercent, "%", MetricDirection.LowerIsBetter),
            new("idle.committed_mb", Math.Round(committedBytes / Megabyte), "MB", MetricDirection.LowerIsBetter),
            new("idle.available_mb", Math.Round(availableBytes / Megabyte), "MB", MetricDirection.HigherIsBetter),
            new("idle.processes", processes.Count, string.Empty, MetricDirection.LowerIsBetter),
            new("idle.threads", processes.Sum(p => (double)p.Threads), string.Empty, MetricDirection.LowerIsBetter),
            new("idle.handles", processes.Sum(p => (double)p.Handles), string.Empty, MetricDirection.LowerIsBetter),
            new("idle.services", services, string.Empty, MetricDirection.LowerIsBetter),
        ];
        if (startupItems is { } startup)
        {
            metrics.Add(new("idle.startup_items", startup, string.Empty, MetricDirection.LowerIsBetter));
        }

        // Instances of one executable are summed, so a browser's many processes count as one consumer.
        var top = processes
            .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => new ProcessMemory(g.Key, g.Sum(p => p.PrivateBytes)))
            .OrderByDescending(p => p.PrivateBytes)
            .Take(TopConsumers)
            .ToList();
        return (metrics, new IdleDetail(top));
    }
}
