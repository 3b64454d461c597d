/*
 * Collects kernel DPC and ISR latency events plus loaded-image records, then summarizes them once
 * tracing ends. Add turns each event's tick span into microseconds, drops implausible values,
 * stores the duration under its kind and folds it into per-routine count, total and maximum. Build
 * sorts the durations per kind and derives the summary metrics and histograms. It also maps each
 * routine address into the image whose range contains it, so routine totals become per-module
 * totals ranked two ways.
 */
using System.Buffers.Binary;
using EvraFen.Bench.Analysis;
using EvraFen.Bench.Model;

namespace EvraFen.Bench.Dpc;

public sealed class DpcAccumulator
{
    private const double MaxPlausibleMicroseconds = 1_000_000;
    private readonly double _ticksPerMicrosecond;
    private readonly Dictionary<LatencyKind, List<float>> _durations = new()
    {
        [LatencyKind.Dpc] = [],
        [LatencyKind.Isr] = []
    };

    /// <summary>
    /// Keyed by routine address; holds event count, summed microseconds and the single largest
    /// event.
    /// </summary>
    private readonly Dictionary<ulong, (long Count, double Total, double Max)> _routines = [];
    private readonly List<KernelImage> _images = [];
    /// <summary>
    /// Upper bucket limits in µs; the null entry is an open last bucket that takes everything from
    /// 1000 µs up.
    /// </summary>
    private static readonly double?[] Buckets = [10, 50, 100, 500, 1000, null];
    private long _discarded;

    public DpcAccumulator(long ticksPerSecond)
    {
        // The constant is one million here, i.e. microseconds per second; 10,000,000 ticks/s gives
        // 10 ticks per µs.
        _ticksPerMicrosecond = ticksPerSecond / MaxPlausibleMicroseconds;
    }

    public void Add(LatencyEvent latency)
    {
        double microseconds = (latency.Timestamp - latency.InitialTime) / _ticksPerMicrosecond;
        // A negative span or one over a second is counted in _discarded, reported by Build, and
        // kept out of every statistic.
        if (microseconds is < 0 or > MaxPlausibleMicroseconds)
        {
            _discarded++;
            return;
        }

        _durations[latency.Kind].Add((float)microseconds);
        _routines[latency.Routine] = _routines.TryGetValue(latency.Routine, out var detail)
            ? (detail.Count + 1, detail.Total + microseconds, Math.Max(detail.Max, microseconds))
            : (1, microseconds, microseconds);
    }

    public void AddImage(KernelImage image) => _images.Add(image);

    public (IReadOnlyList<Metric> Metrics, DpcDetail Detail) Build()
    {
        List<Metric> metrics = [];
        float[] dpc = Sorted(LatencyKind.Dpc);
        float[] isr = Sorted(LatencyKind.Isr);
        AddMetrics(metrics, "dpc", dpc);
        AddMetrics(metrics, "isr", isr);
        List<ModuleLatency> modules = ByModule();
        // Counts include only accepted events, not discarded ones.
        long dpcCount = dpc.Length, isrCount = isr.Length;

        List<HistogramBucket> dpcHistogram = Histogram(dpc);
        List<HistogramBucket> isrHistogram = Histogram(isr);
        // Modules are ranked once by total time and once by worst single event; both lists come
        // from the same per-module totals, DPC and ISR together.
        IReadOnlyList<ModuleLatency> topByTotal = [.. modules.OrderByDescending(m => m.TotalMicroseconds).Take(10)];
        IReadOnlyList<ModuleLatency> topByMax = [.. modules.OrderByDescending(m => m.MaxMicroseconds).Take(10)];
        DpcDetail detail = new(dpcCount, isrCount, dpcHistogram, isrHistogram, topByTotal, topByMax, _discarded);
        return (metrics, detail);
    }

    private static void AddMetrics(List<Metric> metrics, string prefix, float[] sorted)
    {
        // A kind with no events adds no metrics, though Build still gives it a histogram of zero
        // counts.
        if (sorted.Length == 0) return;
        // The array is sorted ascending, so its last element is the maximum.
        metrics.Add(new Metric(prefix + ".max_us", sorted[^1], "µs", MetricDirection.LowerIsBetter));
        metrics.Add(new Metric(prefix + ".mean_us", sorted.Average(v => (double)v), "µs", MetricDirection.LowerIsBetter));
        metrics.Add(new Metric(prefix + ".p99_us", Statistics.Percentile(sorted, sorted.Length, 99), "µs", MetricDirection.LowerIsBetter));
        metrics.Add(new Metric(prefix + ".p999_us", Statistics.Percentile(sorted, sorted.Length, 99.9), "µs", MetricDirection.LowerIsBetter));
    }

    /// <summary>Counts between fixed bucket limits (µs), found by binary search in the sorted array.</summary>
    private static List<HistogramBucket> Histogram(float[] sorted)
    {
        List<HistogramBucket> buckets = [];
        int previous = 0;
        foreach (double? limit in Buckets)
        {
            // Each bucket counts values in [previous limit, limit): for [5, 10, 60], limit 10
            // gives index 1 (one value), limit 50 gives 2 (one value), limit 100 gives 3 (one
            // value), and the rest get zero.
            int upper = limit is { } micros ? UpperIndex(sorted, (float)micros) : sorted.Length;
            buckets.Add(new HistogramBucket(limit, upper - previous));
            previous = upper;
        }
        return buckets;
    }

    /// <summary>First index whose value is at least <paramref name="limit"/>.</summary>
    private static int UpperIndex(float[] sorted, float limit)
    {
        int index = Array.BinarySearch(sorted, limit);
        if (index < 0)
        {
            return ~index;
        }
        // BinarySearch may hit any of several equal values; stepping back finds the first, so
        // values equal to a limit fall in the next bucket.
        while (index > 0 && sorted[index - 1] >= limit)
        {
            index--;
        }
        return index;
    }

    private float[] Sorted(LatencyKind kind)
    {
        float[] values = _durations[kind].ToArray();
        Array.Sort(values);
        return values;
    }

    private List<ModuleLatency> ByModule()
    {
        // Only the first image seen at each base is kept, and the bases array stays index-aligned
        // with images for the binary search in Find.
        KernelImage[] images = _images.DistinctBy(i => i.Base).OrderBy(i => i.Base).ToArray();
        ulong[] bases = images.Select(i => i.Base).ToArray();
        // Names differing only in letter case merge into one module.
        Dictionary<string, (long Count, double Total, double Max)> attributed = new(StringComparer.OrdinalIgnoreCase);
        foreach (var (address, detail) in _routines)
        {
            string module = Find(images, bases, address);
            attributed[module] = attributed.TryGetValue(module, out var total)
                ? (total.Count + detail.Count, total.Total + detail.Total, Math.Max(total.Max, detail.Max))
                : detail;
        }
        return attributed
            .Select(m => new ModuleLatency(m.Key, m.Value.Count, m.Value.Total, m.Value.Max))
            .ToList();
    }

    private static string Find(KernelImage[] images, ulong[] bases, ulong address)
    {
        int index = Array.BinarySearch(bases, address);
        // When the address is absent, ~index is the insertion point, so minus one picks the
        // greatest base below it, or -1 if the address is below every base.
        index = index >= 0 ? index : ~index - 1;
        // With bases [0x1000, 0x5000], address 0x1200 and size 0x800, index 0 and offset 0x200 <
        // 0x800 give that image's name; addresses outside any image pool under "?".
        return index >= 0 && address - images[index].Base < images[index].Size ? images[index].Name : "?";
    }
}
