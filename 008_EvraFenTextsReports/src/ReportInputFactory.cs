/*
 * Flattens a system profile, the active tweaks and saved bench runs into one report input:
 * hardware and OS details become display strings, tweaks are sorted into report order, and runs
 * are grouped into series.
 */
using EvraFen.Bench.Analysis;
using EvraFen.Core.Model;

namespace EvraFen.Texts.Reports;

/// <summary>Builds a <see cref="ReportInput"/> from the detection snapshot, the applied tweaks
/// and any saved bench runs.</summary>
public static class ReportInputFactory
{
    public static ReportInput Create(string appVersion, DateTimeOffset now, SystemProfile profile,
        IEnumerable<TweakDefinition> activeTweaks, IEnumerable<Bench.Model.BenchRun> runs)
    {
        var hw = profile.Hardware; var os = profile.Os;
        // Manufacturer and model are joined with a space, skipping blank parts; if both are blank
        // the result is empty and becomes null below.
        string manufacturer = string.Join(' ', new[] { hw?.Platform.Manufacturer, hw?.Platform.Model }.Where(s => !string.IsNullOrWhiteSpace(s)));
        string osLine = $"Windows {(os.IsWindows11 ? "11" : "10")} {os.DisplayVersion} · build {os.BuildLabel} · {os.Edition}";
        string? cpu = hw?.Cpu?.Brand;
        // Software adapters are left out, and a missing driver version shows as "?"; without
        // hardware data the list is empty.
        var gpus = hw?.Gpus.Where(g => !g.IsSoftware).Select(g => $"{g.Name} ({g.DriverVersion ?? "?"})").ToList() ?? new();
        var machine = new ReportMachine(osLine, cpu, gpus, profile.RamGb, manufacturer.Length == 0 ? null : manufacturer);

        // Tweaks are sorted by category, then by their order within it.
        var tweaks = activeTweaks.OrderBy(t => t.Category).ThenBy(t => t.Order)
            .Select(t => new ReportTweak(t.Id, t.Name, t.Sources)).ToList();
        return new ReportInput(appVersion, now, machine, tweaks, BenchSeries.Group(runs));
    }
}
