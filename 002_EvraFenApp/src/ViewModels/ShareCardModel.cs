/*
 * Builds the share card's score, up to four stats, a processor and graphics-card line and a footer
 * from the current machine state. The score text and caption are computed from the score on each
 * read.
 */
using System.Globalization;
using EvraFen.App.Localization;
using EvraFen.App.Services;
using EvraFen.Bench.Model;

namespace EvraFen.App.ViewModels;

/// <summary>The Windows-side inputs of the share card — where the machine is, not the player.</summary>
/// <param name="Machine">“CPU · GPU”, already trimmed; empty when unknown.</param>
public sealed record ShareCardModel(
    int? Score,
    IReadOnlyList<ShareStat> Stats,
    string Machine,
    string Footer)
{
    /// <summary>The score in figures; a dash while no run has produced one yet.</summary>
    public string ScoreText => Score?.ToString(CultureInfo.CurrentCulture) ?? "—";

    /// <summary>The caption read beneath the score — another one for a perfect run.</summary>
    public string Caption => UiText.Get(Score == 100 ? "Share.CaptionPerfect" : "Share.Caption");

    /// <summary>Assembles the card from application state.</summary>
    public static ShareCardModel Build(MachineState state, string version, int? score, DateTimeOffset now)
    {
        // The active tweak count always comes first, so the card never has an empty stat list.
        var stats = new List<ShareStat>
        {
            new(state.Audit.Active.Count.ToString(CultureInfo.CurrentCulture), UiText.Get("Share.Tweaks"))
        };

        // Picks the most recently started run that recorded a maximum interrupt latency. Older
        // runs and runs without that metric are ignored.
        var dpc = state.BenchRuns.Where(r => r.Metrics.Any(m => m.Key == "dpc.max_us"))
            .MaxBy(r => r.StartedAt);
        if (dpc is not null)
        {
            // The "0" format rounds to whole microseconds, so 142.6 is shown as 143.
            var us = dpc.Metrics.First(m => m.Key == "dpc.max_us").Value;
            stats.Add(new(UiText.Format("Share.Microseconds", us.ToString("0", CultureInfo.CurrentCulture)), UiText.Get("Share.Dpc")));
        }

        // Selects the display with the highest current refresh rate. When the hardware profile is
        // null, the result is null and the stat is skipped.
        var display = state.Profile.Hardware?.Displays.MaxBy(d => d.CurrentHz);
        if (display is { CurrentHz: > 0 })
        {
            stats.Add(new(UiText.Format("Share.Hertz", display.CurrentHz), UiText.Get("Share.Display")));
        }

        // This stat is added unconditionally, with a fixed value of zero.
        stats.Add(new("0", UiText.Get("Share.Placebo")));

        // Drops software adapters, then puts adapters not flagged integrated first and prefers
        // more dedicated memory. A discrete 8 GB card beats an integrated one with 2 GB.
        var gpu = state.Profile.Hardware?.Gpus.Where(g => !g.IsSoftware)
            .OrderBy(g => g.IsIntegrated == true).ThenByDescending(g => g.DedicatedMemoryBytes).FirstOrDefault();
        // Missing or blank parts are filtered out. A lone CPU gives no separator, and with neither
        // part the line is empty.
        var machine = string.Join(" · ", new[] { state.Profile.Hardware?.Cpu?.Brand.Trim(), gpu?.Name.Trim() }
            .Where(s => !string.IsNullOrWhiteSpace(s)));

        // In a custom date format, "/" becomes the current culture's date separator. The footer
        // uses only the host name of the fixed address.
        return new ShareCardModel(score, [.. stats.Take(4)], machine,
            UiText.Format("Share.Footer",
                version,
                now.ToLocalTime().ToString("dd/MM/yyyy", CultureInfo.CurrentCulture),
                new Uri("https://optimizer.example").Host));
    }
}
