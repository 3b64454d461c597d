/*
 * Builds the dashboard's view state from a MachineState. Update computes the score once, then
 * fills the radar axes, the formula text, four KPI cards and one row per tweak category, each
 * assigned through Set so bound views see the change. The two measured cards come from
 * MeasuredKpi, which takes the latest bench run carrying a given metric key and captions it with a
 * comparison verdict when one exists, otherwise with the run's local time. BuildCategories groups
 * the audit catalog by category and counts relevant, in-place and drifted tweaks. Update ends by
 * starting the journal panel.
 */
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Bench.Analysis;
using EvraFen.Bench.Model;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;
using EvraFen.Texts;
using System.Windows.Input;

namespace EvraFen.App.ViewModels;

/// <summary>
/// Score is only passed for the global score card; the other cards leave it null.
/// </summary>
public sealed record Kpi(
    string Label,
    string Value,
    string Unit,
    StatusText Caption,
    string? Tooltip = null,
    int? Score = null);

public sealed record CategoryRow(
    string Name,
    StatusText State,
    string InPlace,
    string Drifts,
    string LastMeasure);

/// <summary>The dashboard home.</summary>
public sealed class DashboardViewModel : ObservableObject, IPage
{
    public const string PageKey = "dashboard";

    public DashboardViewModel(MainViewModel main, JournalTail journalTail)
    {
        Journal = new JournalPanelViewModel(journalTail);
        SimulateCommand = new AsyncCommand(main.SimulateAsync);
        OptimizeCommand = new RelayCommand(() => main.Navigate("optimization"));
    }

    public string Key => PageKey;

    private IReadOnlyList<Kpi> _kpis = [];
    public IReadOnlyList<Kpi> Kpis { get => _kpis; private set => Set(ref _kpis, value); }

    private IReadOnlyList<RadarAxis> _radar = [];
    public IReadOnlyList<RadarAxis> Radar { get => _radar; private set => Set(ref _radar, value); }

    private int? _globalScore;
    public int? GlobalScore { get => _globalScore; private set => Set(ref _globalScore, value); }

    private string _scoreFormula = string.Empty;
    public string ScoreFormula { get => _scoreFormula; private set => Set(ref _scoreFormula, value); }

    private IReadOnlyList<CategoryRow> _categories = [];
    public IReadOnlyList<CategoryRow> Categories { get => _categories; private set => Set(ref _categories, value); }

    public JournalPanelViewModel Journal { get; }

    public ICommand SimulateCommand { get; }
    public ICommand OptimizeCommand { get; }

    public void Update(MachineState state)
    {
        var score = ScoreCalculator.Compute(state);
        GlobalScore = score.Global;
        Radar = score.Axes
            .Select(a => new RadarAxis(UiText.Get($"Axis.{a.Axis}"), a.Value))
            .ToList();
        // Each axis renders as its localized name plus "value (passed/counted)", or "—" when the
        // axis has no value, joined by " · "; an axis at 80 with 4 of 5 passed gives "Name 80
        // (4/5)".
        ScoreFormula = UiText.Format("Score.Formula",
            string.Join(" · ", score.Axes.Select(a => $"{UiText.Get($"Axis.{a.Axis}")} {(a.Value is int value ? $"{value} ({a.Passed}/{a.Counted})" : "—")}")));

        // First throws if the computed score has no Performance axis; the tweaks card reads its
        // passed and counted totals from that axis.
        var tweaks = score.Axes.First(a => a.Axis == ScoreAxis.Performance);
        var activePoints = state.Audit.Active.Count;
        // The score caption is Success only at exactly 100, and a null global score shows "—" with
        // an empty unit. The tweaks caption is Success whenever passed equals counted, including 0
        // of 0.
        Kpis =
        [
            new Kpi(UiText.Get("Kpi.Score"),
                score.Global?.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? "—",
                score.Global is null ? string.Empty : "/ 100",
                new StatusText(UiText.Get(score.Global == 100 ? "Kpi.ScoreFull" : "Kpi.ScoreCaption"),
                    score.Global == 100 ? Tone.Success : Tone.Warning),
                ScoreFormula,
                score.Global),
            new Kpi(UiText.Get("Kpi.Tweaks"),
                tweaks.Passed.ToString(System.Globalization.CultureInfo.CurrentCulture),
                $"/ {tweaks.Counted}",
                new StatusText(UiText.Format("Kpi.TweaksCaption", activePoints),
                    tweaks.Passed == tweaks.Counted ? Tone.Success : Tone.Neutral)),
            MeasuredKpi(state, UiText.Get("Kpi.Dpc"), BenchKind.LatenceTimerDpc, "dpc.max_us", DpcTooltip),
            MeasuredKpi(state, UiText.Get("Kpi.Ping"), BenchKind.ResponsivitePing, "net.gateway.median_ms",
                _ => UiText.Get("Kpi.PingTooltip")),
        ];
        Categories = BuildCategories(state);
        Journal.Start();
    }

    internal static Kpi MeasuredKpi(MachineState state, string label, BenchKind kind, string key,
        Func<BenchRun, string?> tooltip)
    {
        // Only runs of the requested kind that actually contain the metric key qualify; MaxBy on
        // StartedAt yields null when none do.
        var last = state.BenchRuns
            .Where(r => r.Kind == kind && r.Metrics.Any(m => m.Key == key))
            .MaxBy(r => r.StartedAt);
        if (last is null)
        {
            // With no run there is no metric to read a unit from, so the unit falls back to µs for
            // the DPC bench and ms for any other kind.
            return new Kpi(label, "—", kind == BenchKind.LatenceTimerDpc ? "µs" : "ms",
                new StatusText(UiText.Get("Kpi.NotMeasuredBench"), Tone.Faint));
        }

        var metric = last.Metrics.First(m => m.Key == key);
        // The comparison is searched across all series that BenchSeries.Group builds for this
        // kind, not only the run chosen as last.
        var comparison = BenchSeries.Group(state.BenchRuns)
            .Where(g => g.Kind == kind)
            .SelectMany(g => g.Comparisons)
            .FirstOrDefault(c => c.Key == key);
        // A found comparison shows its verdict in upper case with the verdict's tone; otherwise
        // the caption gives the run's start time in local time as dd/MM HH:mm.
        var status = comparison is not null
            ? new StatusText(
                BenchText.Verdict(comparison.Verdict).ToUpper(System.Globalization.CultureInfo.CurrentCulture),
                BenchmarkViewModel.VerdictTone(comparison.Verdict))
            : new StatusText(
                UiText.Format("Kpi.MeasuredAt", last.StartedAt.ToLocalTime().ToString("dd/MM HH:mm", System.Globalization.CultureInfo.CurrentCulture)),
                Tone.Faint);
        return new Kpi(label, BenchText.Value(metric.Value, string.Empty), metric.Unit, status, tooltip(last));
    }

    /// <summary>
    /// Returns null when the run has no dpc.p99_us metric, which leaves the card's tooltip unset.
    /// </summary>
    private static string? DpcTooltip(BenchRun run)
    {
        var p99 = run.Metrics.FirstOrDefault(m => m.Key == "dpc.p99_us");
        return p99 is null ? null : UiText.Format("Kpi.DpcTooltip", BenchText.Value(p99.Value, p99.Unit));
    }

    internal static IReadOnlyList<CategoryRow> BuildCategories(MachineState state)
    {
        var drifted = state.Audit.Drift.Select(d => d.TweakId).ToHashSet(System.StringComparer.Ordinal);
        var rows = new List<CategoryRow>();
        foreach (var group in state.Audit.Catalog.Tweaks.GroupBy(t => t.Definition.Category).OrderBy(g => g.Key))
        {
            var relevant = group.Where(ScoreCalculator.IsRelevant).ToList();
            var inPlace = relevant.Count(t => ScoreCalculator.IsInPlace(t, drifted));
            // Drift is counted against every tweak in the category, relevant or not, so a category
            // whose relevant tweaks are all in place can still show drift.
            var driftCount = state.Audit.Drift.Count(d => group.Any(t => t.Definition.Id == d.TweakId));
            // With 3 relevant tweaks, 3 in place and 1 drift, the row is Attention; it is Ok only
            // when all relevant tweaks are in place and drift is zero.
            var state2 = relevant.Count == 0
                ? new StatusText(UiText.Get("Category.NothingRelevant"), Tone.Faint)
                : inPlace == relevant.Count && driftCount == 0
                    ? new StatusText(DomainText.Level(FindingLevel.Ok), Tone.Success)
                    : new StatusText(DomainText.Level(FindingLevel.Attention), Tone.Warning);
            // The singular drift text is used for counts of 0 and 1, and LastMeasure is always
            // "—".
            rows.Add(new CategoryRow(
                DomainText.Category(group.Key).ToUpper(System.Globalization.CultureInfo.CurrentCulture),
                state2,
                relevant.Count == 0 ? "—" : $"{inPlace} / {relevant.Count}",
                UiText.Format(driftCount <= 1 ? "Category.Drift" : "Category.Drifts", driftCount),
                "—"));
        }
        return rows;
    }
}
