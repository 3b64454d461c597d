namespace EvraFen.Bench.Model;

/// <summary>
/// Key names shared by export and import; changing one renames an exported metric.
/// </summary>
public static class MetricKeys
{
    /// <summary>
    /// The host's default gateway, so any host on any network can be pinged with no configuration.
    /// </summary>
    public const string GatewayTarget = "gateway";

    /// <summary>The <c>ExportYaml</c> keys. The <c>net.</c><i>name</i><c>.</c><i>stat</i> keys are
    /// open-set and always additional: unknown keys survive a round trip.</summary>
    public static readonly IReadOnlyList<string> Fixed =
    [
        "dpc.max_us",
        "dpc.mean_us",
        "dpc.p99_us",
        "dpc.p999_us",
        "isr.max_us",
        "isr.mean_us",
        "isr.p99_us",
        "isr.p999_us",
        "frames.avg_fps",
        "frames.low1_fps",
        "frames.low01_fps",
        "frames.frametime_stddev_ms",
        "frames.stutters_per_min",
        "boot.time_ms",
        "boot.mainpath_ms",
        "boot.postboot_ms",
        "idle.cpu_pct",
        "idle.committed_mb",
        "idle.available_mb",
        "idle.processes",
        "idle.threads",
        "idle.handles",
        "idle.services",
        "idle.startup_items",
    ];

    /// <summary>
    /// Statistic suffixes for network keys, combined with each target name to form net.name.stat
    /// keys.
    /// </summary>
    public static readonly IReadOnlyList<string> NetworkStats =
    [
        "median_ms",
        "p95_ms",
        "jitter_ms",
        "loss_pct",
    ];

    /// <summary>Returns the target name and stat for a <c>net.</c>…<c>.</c>… key, or <c>null</c> if the key
    /// is not a network key. The stat is the final segment so a dotted target name survives intact.</summary>
    public static (string Name, string Stat)? SplitNetwork(string key)
    {
        // Ordinal comparison keeps the prefix match independent of the current culture.
        if (!key.StartsWith("net.", StringComparison.Ordinal))
        {
            return null;
        }
        int cut = key.LastIndexOf('.');
        // cut must exceed 4 so the name is non-empty: "net.gw.median_ms" splits at 6 into ("gw",
        // "median_ms"), while "net.x" has its last dot at 3 and gives null.
        return cut > 4 ? (key[4..cut], key[(cut + 1)..]) : null;
    }
}
