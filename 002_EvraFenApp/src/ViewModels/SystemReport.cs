/*
 * Assembles a multi-line plain-text summary of a MachineState by appending one localized line per
 * section: Windows version, CPU, each hardware GPU, RAM, system disk, each display, the app's own
 * status, and the latest benchmark measures. A hardware section is skipped when the profile has no
 * hardware or that part is empty, while the Windows and status lines always appear. ForDiscord
 * wraps a finished report in a code fence, and Latest supplies the newest value for a metric key.
 */
using System.Globalization;
using System.Text;
using EvraFen.App.Localization;
using EvraFen.App.Services;
using EvraFen.Core.Model;

namespace EvraFen.App.ViewModels;

/// <summary>
/// Résumé système à copier pour le coller dans un message ou dans Discord. Tout est
/// déjà calculé par ailleurs — on rassemble ici, dans le langage du public.
/// </summary>
public static class SystemReport
{
    public static string Build(MachineState state, string version, int? score)
    {
        var text = new StringBuilder();
        var os = state.Audit.Os;

        text.AppendLine(UiText.Format("Report.Config.Header", version));
        // Any OS not flagged as Windows 11 is reported as "10".
        text.AppendLine(UiText.Format("Report.Config.Windows",
            os.IsWindows11 ? "11" : "10", os.DisplayVersion, os.BuildLabel));

        var hardware = state.Profile.Hardware;

        // Null hardware or a null CPU skips the line instead of throwing.
        if (hardware?.Cpu is { } cpu)
        {
            text.AppendLine(UiText.Format("Report.Config.Cpu",
                cpu.Brand.Trim(), cpu.PhysicalCores, cpu.LogicalProcessors));
        }

        // Un GPU logiciel n'est pas un GPU.
        foreach (var gpu in hardware?.Gpus.Where(g => !g.IsSoftware) ?? [])
        {
            var parts = new List<string> { gpu.Name.Trim() };

            // VRAM is shown in binary gigabytes rounded to a whole number: 8,589,934,592 bytes
            // gives 8. Math.Round rounds halves to even, so 5.5 prints 6 and 4.5 prints 4. Zero
            // VRAM leaves the part out.
            if (gpu.DedicatedMemoryBytes > 0)
            {
                parts.Add(UiText.Format("Report.Config.Vram",
                    Math.Round(gpu.DedicatedMemoryBytes / (1024.0 * 1024 * 1024)).ToString(CultureInfo.CurrentCulture)));
            }

            if (gpu.DriverVersion is { } driver)
            {
                // The "/" in the custom format is replaced by the current culture's date
                // separator.
                parts.Add(gpu.DriverDate is { } date
                    ? UiText.Format("Report.Config.DriverDated", driver,
                        date.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture))
                    : UiText.Format("Report.Config.Driver", driver));
            }

            text.AppendLine(UiText.Format("Report.Config.Gpu", string.Join(" · ", parts)));
        }

        // The property pattern requires a non-null Memory with a positive total, so an empty
        // reading writes no RAM line.
        if (hardware?.Memory is { TotalBytes: > 0 } memory)
        {
            // Any count other than 1 uses the plural key, including zero modules.
            var ram = new List<string>
            {
                UiText.Format("Report.Config.RamTotal", Math.Round(memory.TotalBytes / (1024.0 * 1024 * 1024)).ToString(CultureInfo.CurrentCulture)),
                UiText.Format(memory.Modules.Count == 1 ? "Report.Config.Module" : "Report.Config.Modules", memory.Modules.Count),
            };

            // Only the first module that reports a speed is described; when its configured speed
            // differs, both values are shown, such as a rated 6000 running at 4800.
            if (memory.Modules.FirstOrDefault(m => m.SpeedMts is not null) is { } module)
            {
                ram.Add(module.ConfiguredSpeedMts is { } configured && configured != module.SpeedMts
                    ? UiText.Format("Report.Config.SpeedConfigured", module.SpeedMts, configured)
                    : UiText.Format("Report.Config.Speed", module.SpeedMts));
            }

            // The first module whose SMBIOS type is 26 or 34 decides the label: 34 prints DDR5, 26
            // prints DDR4, and no such module adds nothing.
            if (memory.Modules.FirstOrDefault(m => m.SmbiosType is 26 or 34)?.SmbiosType is { } generation)
            {
                ram.Add(generation == 34 ? "DDR5" : "DDR4");
            }

            text.AppendLine(UiText.Format("Report.Config.Ram", string.Join(" · ", ram)));
        }

        if (hardware?.Storage is { TotalBytes: > 0 } storage)
        {
            // Media kinds other than SSD and HDD give null, which the join below drops.
            var kind = storage.SystemDiskMedia switch
            {
                DiskMediaKind.Ssd => "SSD",
                DiskMediaKind.Hdd => UiText.Get("Tools.Disks.Hdd"),
                _ => null,
            };

            // Joins media kind and bus with one space and skips blanks, so with neither known the
            // result is an empty string.
            var bus = string.Join(" ", new[] { kind, storage.SystemDiskBus }.Where(s => !string.IsNullOrWhiteSpace(s)));

            // Disk sizes use decimal gigabytes, unlike RAM and VRAM: 512,110,190,592 bytes prints
            // 512. Replace turns each doubled space, which an empty bus part can leave in the
            // formatted line, into one.
            text.AppendLine(UiText.Format("Report.Config.Disk", storage.SystemDrive,
                    bus, (storage.FreeBytes / 1_000_000_000.0).ToString("0", CultureInfo.CurrentCulture),
                    (storage.TotalBytes / 1_000_000_000.0).ToString("0", CultureInfo.CurrentCulture))
                .Replace("  ", " ", StringComparison.Ordinal));
        }

        // Screens are numbered from 1 in the order the profile lists them.
        var display = 1;

        foreach (var screen in hardware?.Displays ?? [])
        {
            text.AppendLine(UiText.Format("Report.Config.Display", display++, screen.Width, screen.Height,
                screen.CurrentHz, screen.MaxHzAtResolution));
        }

        // A missing score prints a dash, and the count is the number of active audit entries.
        text.AppendLine(UiText.Format("Report.Config.Galroza", score?.ToString(CultureInfo.CurrentCulture) ?? "—",
            state.Audit.Active.Count, UiText.Get(state.AgentRunning ? "Report.Config.ModuloxOn" : "Report.Config.ModuloxOff")));

        // Le plus récent des essais portant chaque mesure — pas le meilleur, et pas une
        // moyenne : ce rapport décrit l'état AU MOMENT où on l'envoie.
        var measures = new List<string>();

        // Latest returns null when no run carries the key, and that measure is then left out.
        if (Latest(state, "dpc.max_us") is { } dpc)
        {
            measures.Add(UiText.Format("Report.Config.Dpc", dpc.ToString("0", CultureInfo.CurrentCulture)));
        }

        if (Latest(state, "net.gateway.median_ms") is { } ping)
        {
            // Medians below 1 ms print as "< 1"; 12.34 prints "12.3", with the culture's decimal
            // mark.
            measures.Add(UiText.Format("Report.Config.Ping",
                ping < 1 ? "< 1" : ping.ToString("0.0", CultureInfo.CurrentCulture)));
        }

        // The measures line is written only if at least one measure was found.
        if (measures.Count > 0)
        {
            text.AppendLine(UiText.Format("Report.Config.Measures", string.Join(" · ", measures)));
        }

        // TrimEnd drops the line break left by the last AppendLine.
        return text.ToString().TrimEnd();
    }

    /// <summary>
    /// Le résumé, dans un bloc que Discord rend en police d'espacement : collé tel quel, les
    /// deux-points des lignes s'alignent, et les espaces qui servent à la mise en page ne
    /// disparaissent pas dans le fil.
    /// </summary>
    public static string ForDiscord(string report) => $"```{Environment.NewLine}{report}{Environment.NewLine}```";

    /// <summary>
    /// Keeps the runs that carry the key and takes the one with the latest StartedAt. MaxBy yields
    /// null when none match. Among runs with equal start times, MaxBy keeps the first one. The
    /// result is that run's first metric with the key.
    /// </summary>
    private static double? Latest(MachineState state, string key)
        => state.BenchRuns.Where(r => r.Metrics.Any(m => m.Key == key)).MaxBy(r => r.StartedAt)?.Metrics.First(m => m.Key == key).Value;
}
