/*
 * Reads boot-timing events (ID 100) from the Diagnostics-Performance channel, newest first, and
 * reduces them to median metrics. Read opens a reverse channel query, pulls event handles in
 * batches, renders each one to XML and passes it to Parse. Parse turns the three durations, the
 * creation time and the post-install flag into a BootRecord. Summarize drops excluded records and
 * takes medians of the rest.
 */
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using EvraFen.Bench.Analysis;
using EvraFen.Bench.Model;
using Windows.Win32;
using Windows.Win32.System.EventLog;

namespace EvraFen.Bench.Boot;

/// <summary>
/// Boot timing from the Diagnostics-Performance/Operational log, read through
/// the Win32 evt* API.
/// </summary>
public static class BootHistory
{
    /// <summary>The channel, as named in the Event Viewer.</summary>
    public const string Channel = "Microsoft-Windows-Diagnostics-Performance/Operational";

    /// <summary>The query path names a channel rather than a log file.</summary>
    private const uint QueryChannelPath = 0x0000_0001;

    /// <summary>Walk newest-first so the first <c>max</c> records are the most recent reboots.</summary>
    private const uint QueryReverseDirection = 0x0000_0200;

    /// <summary>Render the event as XML rather than as its message text, which localises.</summary>
    private const uint RenderEventXml = 1;

    /// <summary>
    /// Win32 access-denied error code, reported as UnauthorizedAccessException rather than a
    /// generic Win32Exception.
    /// </summary>
    private const int AccessDenied = 5;

    /// <summary>
    /// The most recent boots, at most <paramref name="max"/>, newest first.
    /// </summary>
    public static IReadOnlyList<BootRecord> Read(int max = 10)
    {
        // The XPath filter keeps only event ID 100, the boot-timing record.
        using var query = PInvoke.EvtQuery(
            null, Channel, "*[System[EventID=100]]",
            QueryChannelPath | QueryReverseDirection);
        if (query.IsInvalid)
        {
            // The saved error must be read straight after the failed call, before another P/Invoke
            // overwrites it.
            int code = Marshal.GetLastPInvokeError();
            throw code == AccessDenied
                ? new UnauthorizedAccessException(
                    "The Diagnostics-Performance log requires administrator rights.")
                : new Win32Exception(code);
        }

        var records = new List<BootRecord>();
        // Each EvtNext call fills up to 16 handles at once.
        var handles = new nint[16];

        while (records.Count < max)
        {
            uint returned = 0;
            // A false result or zero handles means no further events, and the loop ends.
            if (!PInvoke.EvtNext(query, handles, 0, 0, ref returned) || returned == 0)
                break;
            for (int i = 0; i < returned; i++)
            {
                // Every returned handle is wrapped, even once max is reached, so the whole batch
                // is closed and none leak.
                using var ev = new EvtHandle(handles[i]);
                // Events that render empty or lack a duration are skipped and do not count toward
                // max.
                if (records.Count < max && Render(ev) is { Length: > 0 } xml && Parse(xml) is { } boot)
                    records.Add(boot);
            }
        }
        return records;
    }

    /// <summary>Medians aggregated over the kept boots, plus the listing.</summary>
    public static (IReadOnlyList<Metric> Metrics, BootDetail Detail) Summarize(
        IReadOnlyList<BootRecord> boots)
    {
        // Excluded boots stay out of the medians but remain in the BootDetail listing.
        var kept = boots.Where(b => !b.Excluded).ToList();
        var metrics = new List<Metric>();
        // With no kept boots, the metric list stays empty instead of reporting zeros.
        if (kept.Count > 0)
        {
            metrics.Add(new Metric("boot.time_ms",
                Median(kept.Select(b => b.BootTimeMs)), "ms", MetricDirection.LowerIsBetter));
            metrics.Add(new Metric("boot.mainpath_ms",
                Median(kept.Select(b => b.MainPathMs)), "ms", MetricDirection.LowerIsBetter));
            metrics.Add(new Metric("boot.postboot_ms",
                Median(kept.Select(b => b.PostBootMs)), "ms", MetricDirection.LowerIsBetter));
        }
        return (metrics, new BootDetail(boots));
    }

    public static BootRecord? Parse(string xml)
    {
        XNamespace ns = "http://schemas.microsoft.com/win/2004/08/events/event";
        XElement? root = XDocument.Parse(xml).Root;
        Dictionary<string, string>? data = root
            ?.Element(ns + "EventData")
            ?.Elements(ns + "Data")
            .Where(d => d.Attribute("Name") != null)
            .ToDictionary(d => (string)d.Attribute("Name")!, d => d.Value, StringComparer.Ordinal);
        string? systemTime = root
            ?.Element(ns + "System")
            ?.Element(ns + "TimeCreated")
            ?.Attribute("SystemTime")
            ?.Value;

        // If any of the three durations is missing or unparsable, the whole event is discarded.
        if (data == null || !Number(data, "BootTime", out double boot) ||
            !Number(data, "MainPathBootTime", out double mainPath) ||
            !Number(data, "BootPostBootTime", out double postBoot))
            return null;

        // The parse result is ignored, so a missing or bad time leaves the default DateTimeOffset.
        // A time without an offset is read as UTC.
        DateTimeOffset.TryParse(systemTime, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out DateTimeOffset at);

        bool fromInstall = data.TryGetValue("BootIsRebootAfterInstall", out string? flag)
            && flag.Equals("true", StringComparison.OrdinalIgnoreCase);

        return new BootRecord(at, boot, mainPath, postBoot, fromInstall);
    }

    private static bool Number(Dictionary<string, string> data, string name, out double value)
    {
        // The out value must be set before the short-circuiting lookup can return false.
        value = 0;
        return data.TryGetValue(name, out string? text)
            && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// The values are sorted ascending first, because Percentile receives the list as given.
    /// </summary>
    private static double Median(IEnumerable<double> values)
        => Statistics.Percentile(values.Order().ToList(), 50);

    private static string Render(EvtHandle handle)
    {
        // This first call only reports the needed buffer size, so its expected failure is ignored.
        PInvoke.EvtRender(null, handle, RenderEventXml, [], out uint needed, out _);
        var buffer = new byte[needed];
        if (!PInvoke.EvtRender(null, handle, RenderEventXml, buffer, out needed, out _))
            return string.Empty;
        // The needed size is in bytes of UTF-16 text, and the trailing NUL terminator is trimmed.
        return Encoding.Unicode.GetString(buffer, 0, (int)needed).TrimEnd('\0');
    }

    private sealed class EvtHandle : SafeHandle
    {
        /// <summary>
        /// Zero marks an invalid handle, and true means this wrapper owns the handle and closes it.
        /// </summary>
        public EvtHandle(nint handle) : base(0, true) => SetHandle(handle);

        public override bool IsInvalid => handle == 0;

        protected override bool ReleaseHandle() => PInvoke.EvtClose(new EVT_HANDLE(handle));
    }
}
