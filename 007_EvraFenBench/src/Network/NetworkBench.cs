using System.Net;
using System.Net.NetworkInformation;
using EvraFen.Bench.Analysis;
using EvraFen.Bench.Model;

namespace EvraFen.Bench.Network;

public static class NetworkBench
{
    public const int DefaultCount = 100;
    public static readonly IReadOnlyList<string> DefaultPublicTargets = ["1.1.1.1", "8.8.8.8", "9.9.9.9"];
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromMilliseconds(200);
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(1);

    /// <summary>IPv4 only; <c>Any</c> (0.0.0.0) is excluded.</summary>
    public static IPAddress? Gateway() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().GatewayAddresses)
            .Select(g => g.Address)
            .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));

    public static IReadOnlyList<PingTarget> Targets(IEnumerable<string> publicAddresses)
    {
        var list = new List<PingTarget>();
        // The gateway, when found, always comes first and is named "gateway", so its metric keys
        // stay stable even if its address changes.
        if (Gateway() is { } gw)
        {
            list.Add(new("gateway", gw));
        }

        foreach (var address in publicAddresses)
        {
            // Entries that do not parse as an IP address are skipped silently; duplicates are kept
            // and yield duplicate metric keys.
            if (IPAddress.TryParse(address.Trim(), out var ip))
            {
                list.Add(new(ip.ToString(), ip));
            }
        }

        return list;
    }

    /// <summary>Timeout of 1 s; pings with no reply are recorded as lost, not as an RTT.</summary>
    public static async Task<(IReadOnlyList<Metric> Metrics, NetworkDetail Detail)> RunAsync(
        IReadOnlyList<PingTarget> targets, int count, TimeSpan interval, CancellationToken cancellation)
    {
        var results = new List<PingTargetResult>();
        using var ping = new System.Net.NetworkInformation.Ping();
        foreach (var target in targets)
        {
            var rtts = new List<double?>(count);
            for (var i = 0; i < count; i++)
            {
                cancellation.ThrowIfCancellationRequested();
                try
                {
                    var reply = await ping.SendPingAsync(target.Address, Timeout, cancellationToken: cancellation);
                    // A timeout or any non-success status is stored as null, so it counts as lost
                    // and never reaches the RTT statistics.
                    rtts.Add(reply.Status == IPStatus.Success ? reply.RoundtripTime : null);
                }
                catch (PingException)
                {
                    rtts.Add(null);
                }

                // The delay also follows the last ping of each target, and cancellation during it
                // throws instead of returning partial results.
                await Task.Delay(interval, cancellation);
            }

            results.Add(Summarize(target.Name, target.Address.ToString(), rtts));
        }

        return (Metrics(results), new NetworkDetail(results));
    }

    public static PingTargetResult Summarize(string name, string address, IReadOnlyList<double?> rtts)
    {
        var ok = rtts.OfType<double>().ToList();
        var sorted = ok.Order().ToList();

        double? jitter = null;
        if (ok.Count >= 2)
        {
            // Jitter is the mean absolute change between consecutive successful replies; for 10,
            // 14, 11 ms it is (4 + 3) / 2 = 3.5 ms. Lost pings are dropped first, so the
            // neighbours of a gap count as consecutive.
            jitter = ok.Zip(ok.Skip(1), (a, b) => Math.Abs(b - a)).Average();
        }

        return new(
            name, address, rtts.Count, ok.Count,
            sorted.Count == 0 ? null : Statistics.Percentile(sorted, 50),
            sorted.Count == 0 ? null : Statistics.Percentile(sorted, 95),
            sorted.Count == 0 ? null : sorted[^1],
            jitter,
            rtts.Count == 0 ? 0 : 100.0 * (rtts.Count - ok.Count) / rtts.Count);
    }

    public static IReadOnlyList<Metric> Metrics(IEnumerable<PingTargetResult> results)
    {
        var metrics = new List<Metric>();
        foreach (var r in results)
        {
            var p = "net." + r.Name;
            Add(metrics, p + ".median_ms", r.MedianMs, "ms");
            Add(metrics, p + ".p95_ms", r.P95Ms, "ms");
            Add(metrics, p + ".jitter_ms", r.JitterMs, "ms");
            // Loss is always emitted, while the latency metrics are left out when a target had no
            // successful replies.
            metrics.Add(new(p + ".loss_pct", r.LossPercent, "%", MetricDirection.LowerIsBetter));
        }

        return metrics;
    }

    private static void Add(List<Metric> metrics, string key, double? value, string unit)
    {
        if (value is { } v)
        {
            metrics.Add(new(key, v, unit, MetricDirection.LowerIsBetter));
        }
    }
}
