using System.Diagnostics;
using System.Globalization;
using EvraFen.Bench.Analysis;
using EvraFen.Bench.Model;

namespace EvraFen.Bench.Frames;

/// <summary>
/// Frame times of one process, captured by the PresentMon console tool into a CSV
/// file and summarised here. PresentMon is looked for beside the application, then on the PATH.
/// </summary>
public static class PresentMon
{
    public const string Executable = "PresentMon.exe";

    /// <summary>Frame-time histogram bounds in ms: 120, 60, 30, 20 and 10 fps, then the rest.</summary>
    private static readonly double?[] Buckets = [8.3, 16.7, 33.3, 50, 100, null];

    /// <summary>One presented frame; the busy times are null when the capture has no such column.</summary>
    public sealed record Frame(double FrameTimeMs, bool Dropped, double? CpuBusyMs, double? GpuBusyMs);

    public static async Task<(IReadOnlyList<Metric> Metrics, FramesDetail Detail)> RunAsync(string processName, TimeSpan duration,
        CancellationToken cancellation)
    {
        var executable = Locate()
            ?? throw new InvalidOperationException($"{Executable} was not found beside the application or on the PATH.");
        var output = Path.Combine(Path.GetTempPath(), $"evrafen-frames-{Guid.NewGuid():N}.csv");
        var start = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in new[]
                 {
                     "--process_name", processName, "--output_file", output,
                     "--timed", Math.Ceiling(duration.TotalSeconds).ToString(CultureInfo.InvariantCulture),
                     "--terminate_after_timed", "--no_console_stats", "--stop_existing_session",
                 })
        {
            start.ArgumentList.Add(argument);
        }

        using var capture = Process.Start(start) ?? throw new InvalidOperationException($"{Executable} did not start.");
        try
        {
            await capture.WaitForExitAsync(cancellation).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            capture.Kill(entireProcessTree: true);
            throw;
        }

        if (!File.Exists(output))
            throw new InvalidOperationException($"{Executable} recorded no frame of {processName} (exit code {capture.ExitCode}).");
        try
        {
            using var reader = File.OpenText(output);
            return Summarize(Parse(reader));
        }
        finally
        {
            File.Delete(output);
        }
    }

    /// <summary>
    /// Reads a PresentMon CSV: the frame time is <c>FrameTime</c> (2.x) or <c>MsBetweenPresents</c>
    /// (1.x); a frame is dropped when <c>Dropped</c> is 1 or, without that column, when its
    /// <c>DisplayedTime</c> is not a number. Rows whose frame time does not parse are skipped.
    /// </summary>
    public static IReadOnlyList<Frame> Parse(TextReader csv)
    {
        var header = csv.ReadLine()?.Split(',') ?? [];
        int Column(params string[] names) => Array.FindIndex(header, h => names.Contains(h.Trim(), StringComparer.OrdinalIgnoreCase));
        int frameTime = Column("FrameTime", "MsBetweenPresents");
        int dropped = Column("Dropped");
        int displayed = Column("DisplayedTime");
        int cpu = Column("CPUBusy");
        int gpu = Column("GPUBusy", "MsGPUActive");
        if (frameTime < 0)
            throw new InvalidDataException("The capture has no frame-time column.");

        var frames = new List<Frame>();
        while (csv.ReadLine() is { } line)
        {
            var fields = line.Split(',');
            if (Number(fields, frameTime) is not { } time)
                continue;
            bool wasDropped = dropped >= 0 ? fields.ElementAtOrDefault(dropped)?.Trim() == "1"
                : displayed >= 0 && Number(fields, displayed) is null;
            frames.Add(new Frame(time, wasDropped, Number(fields, cpu), Number(fields, gpu)));
        }
        return frames;
    }

    /// <summary>
    /// Frame-rate metrics of a capture: average, 1 % and 0.1 % lows (from the 99th and 99.9th
    /// frame-time centiles), frame-time deviation, and stutters — frames over twice the median —
    /// per minute of capture. An empty capture gives no metrics.
    /// </summary>
    public static (IReadOnlyList<Metric> Metrics, FramesDetail Detail) Summarize(IReadOnlyList<Frame> frames)
    {
        var times = frames.Select(f => f.FrameTimeMs).Where(t => t > 0).ToList();
        var sorted = times.Order().ToList();
        var metrics = new List<Metric>();
        if (sorted.Count > 0)
        {
            double median = Statistics.Percentile(sorted, 50);
            double minutes = times.Sum() / 60_000;
            metrics.Add(new("frames.avg_fps", 1000 / Statistics.Mean(times), "fps", MetricDirection.HigherIsBetter));
            metrics.Add(new("frames.low1_fps", 1000 / Statistics.Percentile(sorted, 99), "fps", MetricDirection.HigherIsBetter));
            metrics.Add(new("frames.low01_fps", 1000 / Statistics.Percentile(sorted, 99.9), "fps", MetricDirection.HigherIsBetter));
            metrics.Add(new("frames.frametime_stddev_ms", Statistics.StdDev(times), "ms", MetricDirection.LowerIsBetter));
            metrics.Add(new("frames.stutters_per_min", times.Count(t => t > 2 * median) / minutes, "/min", MetricDirection.LowerIsBetter));
        }

        double? cpuBusy = Mean(frames.Select(f => f.CpuBusyMs));
        double? gpuBusy = Mean(frames.Select(f => f.GpuBusyMs));
        // The busier side limits the frame rate; without both readings there is no claim.
        string bottleneck = cpuBusy is { } c && gpuBusy is { } g ? (g >= c ? "GPU" : "CPU") : "?";
        return (metrics, new FramesDetail(frames.Count, frames.Count(f => f.Dropped), cpuBusy, gpuBusy, bottleneck, Histogram(sorted)));
    }

    private static string? Locate()
    {
        var beside = Path.Combine(AppContext.BaseDirectory, Executable);
        if (File.Exists(beside))
            return beside;
        return (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(folder => Path.Combine(folder, Executable))
            .FirstOrDefault(File.Exists);
    }

    private static List<HistogramBucket> Histogram(IReadOnlyList<double> sorted)
    {
        var buckets = new List<HistogramBucket>();
        int previous = 0;
        foreach (double? bound in Buckets)
        {
            int upper = bound is { } limit ? sorted.Count(t => t < limit) : sorted.Count;
            buckets.Add(new HistogramBucket(bound, upper - previous));
            previous = upper;
        }
        return buckets;
    }

    private static double? Mean(IEnumerable<double?> values)
    {
        var known = values.OfType<double>().ToList();
        return known.Count == 0 ? null : known.Average();
    }

    private static double? Number(string[] fields, int index) =>
        index >= 0 && index < fields.Length
        && double.TryParse(fields[index], NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
}
