using System.ComponentModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using EvraFen.Bench.Idle;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;

namespace EvraFen.Bench.Model;

public static class BenchConditions
{
    /// <summary>Under this, services, indexing and prefetch are still settling.</summary>
    public static readonly TimeSpan MinimumUptime = TimeSpan.FromMinutes(5);

    public static BenchMetadata Collect(
        string appVersion, SystemProfile profile, Guid? powerScheme, IEnumerable<string> activeTweaks)
    {
        int? processes;
        try
        {
            // If the process list cannot be read, the count is recorded as unknown instead of
            // failing the whole collection.
            processes = SystemSnapshot.Processes().Count;
        }
        catch (InvalidOperationException)
        {
            processes = null;
        }

        return Create(appVersion, profile, powerScheme, activeTweaks, SystemSnapshot.Uptime(), SystemSnapshot.OnAcPower(), processes);
    }

    /// <summary>Hardware GPUs only, each with its driver version.</summary>
    public static BenchMetadata Create(
        string appVersion, SystemProfile profile, Guid? powerScheme, IEnumerable<string> activeTweaks,
        TimeSpan uptime, bool? onAcPower, int? processes)
    {
        // Tweaks are sorted ordinally before hashing so that the same set always gives the same
        // hash whatever order it arrives in.
        var tweaks = activeTweaks.Order(StringComparer.Ordinal).ToList();
        var hardware = profile.Hardware;
        var gpus = hardware?.Gpus
            .Where(g => !g.IsSoftware)
            .Select(g => g.Name + " " + (g.DriverVersion ?? "?"))
            .ToList();

        return new()
        {
            AppVersion = appVersion,
            OsBuild = profile.Os.BuildLabel,
            PowerScheme = powerScheme?.ToString("D", CultureInfo.InvariantCulture),
            OnAcPower = onAcPower,
            UptimeMinutes = Math.Round(uptime.TotalMinutes, 1),
            Processes = processes,
            RebootPending = hardware?.RebootPending,
            GpuDriver = gpus is { Count: > 0 } ? string.Join(" · ", gpus) : null,
            Overlays = hardware?.RunningOverlays ?? [],
            ActiveTweaks = tweaks,
            TweaksHash = Hash(tweaks),
        };
    }

    public static Guid? ActiveScheme(IPowerManagement power)
    {
        try { return power.GetActiveScheme(); }
        catch (Win32Exception) { return null; }
    }

    public static IReadOnlyList<PreconditionCode> Check(BenchMetadata current, BenchMetadata? reference)
    {
        var codes = new List<PreconditionCode>();
        // Uptime is compared after rounding to 0.1 minute, so 4.96 minutes rounds to 5.0 and
        // passes.
        if (current.UptimeMinutes < MinimumUptime.TotalMinutes)
        {
            codes.Add(PreconditionCode.RecentBoot);
        }

        // An unknown power source is flagged separately from battery, so a failed query is never
        // taken as being on AC.
        switch (current.OnAcPower)
        {
            case false:
                codes.Add(PreconditionCode.OnBattery);
                break;
            case null:
                codes.Add(PreconditionCode.PowerSourceUnknown);
                break;
        }

        if (current.RebootPending == true)
        {
            codes.Add(PreconditionCode.RebootPending);
        }

        // Comparisons against the reference run only when one is given; with no reference only the
        // current conditions are checked.
        if (reference is not null)
        {
            if (reference.OsBuild != current.OsBuild) codes.Add(PreconditionCode.BuildDiffers);
            if (reference.PowerScheme != current.PowerScheme) codes.Add(PreconditionCode.PowerSchemeDiffers);
            if (reference.GpuDriver != current.GpuDriver) codes.Add(PreconditionCode.DriverDiffers);
            // Overlay lists are compared as sorted, case-insensitive sequences, so order and
            // casing do not count as a difference.
            if (!Enumerable.SequenceEqual(
                    reference.Overlays.Order(StringComparer.OrdinalIgnoreCase),
                    current.Overlays.Order(StringComparer.OrdinalIgnoreCase),
                    StringComparer.OrdinalIgnoreCase))
            {
                codes.Add(PreconditionCode.OverlaysDiffer);
            }
        }

        return codes;
    }

    /// <summary>
    /// An empty tweak list hashes to an empty string; otherwise this is the first 12 hex characters
    /// of the SHA-256 of the sorted tweaks joined by newlines.
    /// </summary>
    public static string Hash(IReadOnlyList<string> sortedTweaks) =>
        sortedTweaks.Count == 0
            ? string.Empty
            : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', sortedTweaks)))).Substring(0, 12);
}
