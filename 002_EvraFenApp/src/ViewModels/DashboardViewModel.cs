/*
 * Feeds the start screen from one machine snapshot. Update stores a MachineState, scores it
 * through ScoreCalculator, and rebuilds the radar, formula, KPI list, category rows and next steps
 * in one pass. The stored snapshot is also what the copy and share commands use, and both stay
 * disabled until the first Update. Measured KPIs are added only for metrics found in some bench
 * run; the others are named in MissingMeasures. Steps are shown as a capped slice until the
 * operator expands them, and every change to the list or the toggle re-raises the properties
 * derived from it.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Bench.Analysis;
using EvraFen.Bench.Model;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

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

/// <summary>
/// Начальный экран: общая оценка, KPI, категории и следующие шаги. До замера KPI не показывается
/// нулём — вместо него стоит строка «не измерено».
/// </summary>
public sealed partial class DashboardViewModel : ObservableObject, IPage
{
    public const string PageKey = "dashboard";

    private readonly MainViewModel _main;
    private readonly IUserInteraction _ui;
    private readonly string _version;
    /// <summary>
    /// Last snapshot passed to Update; it stays null until then, which keeps Copy and Share
    /// disabled.
    /// </summary>
    private MachineState? _state;
    private int? _globalScore;
    private string _missingMeasures;
    private bool _showAllSteps;

    /// <summary>Сколько следующих действий видно со старта, чтобы экран не превращался в список.</summary>
    public const int StepsShown = 4;

    private IReadOnlyList<Kpi> _kpis = Array.Empty<Kpi>();
    private IReadOnlyList<RadarAxis> _radar = Array.Empty<RadarAxis>();
    private IReadOnlyList<CategoryRow> _categories = Array.Empty<CategoryRow>();
    private string _scoreFormula = string.Empty;
    private IReadOnlyList<NextStep> _steps = Array.Empty<NextStep>();

    public DashboardViewModel(MainViewModel main, JournalTail journalTail, IUserInteraction ui)
    {
        _main = main;
        _ui = ui;
        _version = main.Version;

        Journal = new JournalPanelViewModel(journalTail);

        SimulateCommand = new AsyncCommand(main.SimulateAsync);
        OptimizeCommand = new RelayCommand(() => main.Navigate("optimization"));
        // Both conditions read _state, so Update refreshes these two commands after storing a
        // snapshot.
        CopyConfigCommand = new RelayCommand(CopyConfig, () => _state is not null);
        ShareCommand = new RelayCommand(Share, () => _state is not null);
        ToggleStepsCommand = new RelayCommand(() => ShowAllSteps = !ShowAllSteps);

        MeasureCommand = new RelayCommand(() => main.Navigate("benchmark"));
        WhyLagCommand = new RelayCommand(() => main.Navigate("whylag"));
    }

    public RelayCommand MeasureCommand { get; }

    /// <summary>
    /// «Почему тормозит?»: здесь только переход на страницу расследования.
    /// </summary>
    public RelayCommand WhyLagCommand { get; }

    /// <summary>
    /// Какие из измеряемых KPI ещё не замерены; null, если замерены все.
    /// </summary>
    public string MissingMeasures { get => _missingMeasures; private set => Set(ref _missingMeasures, value); }

    /// <summary>План следующих действий по текущему снимку.</summary>
    public IReadOnlyList<NextStep> Steps { get => _steps; private set { if (Set(ref _steps, value)) RaiseSteps(); } }

    /// <summary>Четыре первых, пока оператор не раскроет остальные — экран не растёт бесконечно.</summary>
    public IReadOnlyList<NextStep> VisibleSteps =>
        ShowAllSteps ? Steps : [.. Steps.Take(StepsShown)];

    /// <summary>
    /// Example: with 6 steps, VisibleSteps holds the first 4, HasMoreSteps is true and the toggle
    /// text shows the total of 6; with exactly 4 steps, HasMoreSteps is false.
    /// </summary>
    public bool HasSteps => Steps.Count > 0;
    public bool HasMoreSteps => Steps.Count > StepsShown;

    public bool ShowAllSteps { get => _showAllSteps; set { if (Set(ref _showAllSteps, value)) RaiseSteps(); } }

    public string ToggleStepsText =>
        ShowAllSteps ? UiText.Get("NextStep.Less") : UiText.Format("NextStep.All", Steps.Count);

    public RelayCommand ToggleStepsCommand { get; }

    /// <summary>
    /// The step properties are computed on read, so both setters call this to notify the view; they
    /// skip it when Set reports no change.
    /// </summary>
    private void RaiseSteps()
    {
        Raise(nameof(VisibleSteps));
        Raise(nameof(HasSteps));
        Raise(nameof(HasMoreSteps));
        Raise(nameof(ToggleStepsText));
    }

    /// <summary>Привязывает план шага к его действию.</summary>
    private NextStep Step(NextStepPlan plan) => StepActions.Bind(plan, _main, _ui);

    public RelayCommand CopyConfigCommand { get; }
    public RelayCommand ShareCommand { get; }

    private void CopyConfig()
    {
        if (_state is not { } state)
        {
            return;
        }

        // The report is built from the stored snapshot, the app version and the current
        // GlobalScore, then formatted for Discord before copying.
        _ui.CopyText(SystemReport.ForDiscord(SystemReport.Build(state, _version, GlobalScore)));
        _ui.Notify(new Toast(UiText.Get("Dashboard.ConfigCopiedTitle"),
            UiText.Get("Dashboard.ConfigCopiedMessage"), Tone.Accent, "⧉"));
    }

    /// <summary>
    /// Карточка результатов через <see cref="ShareCardModel"/>; если она сохранена, путь показывается
    /// в уведомлении.
    /// </summary>
    private void Share()
    {
        if (_state is not { } state)
        {
            return;
        }

        // The card is stamped with the current time; a null path gets the generic message,
        // otherwise the toast shows where the card was saved.
        var path = _ui.ShareCard(ShareCardModel.Build(state, _version, GlobalScore, DateTimeOffset.Now));
        _ui.Notify(new Toast(UiText.Get("Dashboard.SharedTitle"),
            path is null ? UiText.Get("Dashboard.SharedMessage") : UiText.Format("Dashboard.SharedSaved", path),
            Tone.Accent, "⇪"));
    }

    public string Key => PageKey;

    public IReadOnlyList<Kpi> Kpis { get => _kpis; private set => Set(ref _kpis, value); }
    public IReadOnlyList<RadarAxis> Radar { get => _radar; private set => Set(ref _radar, value); }

    public int? GlobalScore { get => _globalScore; private set => Set(ref _globalScore, value); }
    public string ScoreFormula { get => _scoreFormula; private set => Set(ref _scoreFormula, value); }

    public IReadOnlyList<CategoryRow> Categories
    {
        get => _categories;
        private set => Set(ref _categories, value);
    }

    public JournalPanelViewModel Journal { get; }

    public ICommand SimulateCommand { get; }
    public ICommand OptimizeCommand { get; }

    public void Update(MachineState state)
    {
        _state = state;
        CopyConfigCommand.Refresh();
        ShareCommand.Refresh();

        var score = ScoreCalculator.Compute(state);
        GlobalScore = score.Global;
        Radar = [.. score.Axes.Select(a => new RadarAxis(UiText.Get($"Axis.{a.Axis}"), a.Value))];
        // Example: an axis with value 80 and 8 of 10 checks passed reads as its name followed by
        // "80 (8/10)"; an axis with no value shows a dash. Parts are joined with " · ".
        ScoreFormula = UiText.Format("Score.Formula",
            string.Join(" · ", score.Axes.Select(a => $"{UiText.Get($"Axis.{a.Axis}")} {(a.Value is { } v ? $"{v} ({a.Passed}/{a.Counted})" : "—")}")));

        // First throws if the score has no Performance axis; the Tweaks KPI depends on that axis.
        var perf = score.Axes.First(a => a.Axis == ScoreAxis.Performance);
        var active = state.Audit.Active.Count;

        // True when any bench run of that kind contains the metric key; this decides both
        // MissingMeasures and which measured KPIs are appended.
        bool Has(BenchKind kind, string key) => state.BenchRuns.Any(r => r.Kind == kind && r.Metrics.Any(m => m.Key == key));

        // Измеряемые KPI: DPC и задержка до шлюза.
        var sourceKpis = new (string Label, BenchKind Kind, string Key, Func<BenchRun, string?> Tooltip)[]
        {
            (UiText.Get("Kpi.Dpc"), BenchKind.Dpc, "dpc.max_us", DpcTooltip),
            (UiText.Get("Kpi.Ping"), BenchKind.Network, "net.gateway.median_ms", _ => UiText.Get("Kpi.PingTooltip")),
        };

        // Example: with a Network run holding the gateway median but no Latency run with
        // dpc.max_us, only the DPC label is listed.
        MissingMeasures = sourceKpis.Where(m => !Has(m.Kind, m.Key)).Select(m => m.Label).ToList() is not { Count: > 0 } missing
            ? null
            : UiText.Format("Dashboard.NotMeasured", string.Join(" · ", missing));

        // Score and Tweaks always come first. ScoreFormula must already be set, because the score
        // KPI takes it. A null score shows a dash with no suffix; exactly 100 switches to the full
        // caption in Success tone. Tweaks is Success only when passed equals counted, so 0 of 0
        // also counts as Success.
        var kpis = new List<Kpi>
        {
            new(UiText.Get("Kpi.Score"),
                GlobalScore?.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? "—",
                GlobalScore is null ? string.Empty : "/ 100",
                new StatusText(UiText.Get(GlobalScore == 100 ? "Kpi.ScoreFull" : "Kpi.ScoreCaption"),
                    GlobalScore == 100 ? Tone.Success : Tone.Faint),
                ScoreFormula, GlobalScore),
            new(UiText.Get("Kpi.Tweaks"),
                perf.Passed.ToString(System.Globalization.CultureInfo.CurrentCulture),
                $"/ {perf.Counted}",
                new StatusText(UiText.Format("Kpi.TweaksCaption", active),
                    perf.Passed == perf.Counted ? Tone.Success : Tone.Warning)),
        };

        // Measured KPIs follow in sourceKpis order and unmeasured ones are skipped, so the list
        // ends up with two to four entries.
        kpis.AddRange(sourceKpis.Where(m => Has(m.Kind, m.Key)).Select(m => MeasuredKpi(state, m.Label, m.Kind, m.Key, m.Tooltip)));
        Kpis = kpis;

        Categories = BuildCategories(state);

        // Assigning through the setter re-raises the step-derived properties when the list
        // changes.
        Steps = [.. NextSteps.Plan(state).Select(Step)];

        Journal.Start();
    }

    /// <summary>
    /// KPI из последнего прогона с этой метрикой. Пока сравнения нет, подпись — дата замера; иначе —
    /// вердикт сравнения, которым KPI и подсвечивается.
    /// </summary>
    internal static Kpi MeasuredKpi(MachineState state, string label, BenchKind kind, string key, Func<BenchRun, string?> tooltip)
    {
        // Picks the run with the latest StartedAt among runs of this kind that contain the key.
        var measured = state.BenchRuns.Where(r => r.Kind == kind && r.Metrics.Any(m => m.Key == key)).MaxBy(r => r.StartedAt);
        if (measured is null)
        {
            // With no such run, a dash is shown with µs for latency and ms for any other kind.
            return new Kpi(label, "—", kind == BenchKind.Dpc ? "µs" : "ms",
                new StatusText(UiText.Get("Kpi.NotMeasuredBench"), Tone.Faint));
        }

        var metric = measured.Metrics.First(m => m.Key == key);

        // Takes the first comparison for this key across all series of the same kind.
        var comparison = BenchSeries.Group(state.BenchRuns).Where(g => g.Kind == kind)
            .SelectMany(g => g.Comparisons)
            .FirstOrDefault(c => c.Key == key);

        var status = comparison is null
            ? new StatusText(UiText.Format("Kpi.MeasuredAt", measured.StartedAt.ToLocalTime().ToString("dd/MM")), Tone.Faint)
            : new StatusText(BenchText.Verdict(comparison.Verdict).ToUpper(System.Globalization.CultureInfo.CurrentCulture),
                BenchmarkViewModel.VerdictTone(comparison.Verdict));

        var value = BenchText.MetricValue(key, metric.Value, string.Empty);

        // The tooltip function gets the same run, so DpcTooltip reads p99 from the run whose
        // maximum is shown.
        return new Kpi(label, value, metric.Unit, status, tooltip(measured));
    }

    /// <summary>
    /// Подсказка к DPC — p99 того же прогона.
    /// </summary>
    private static string? DpcTooltip(BenchRun run) =>
        run.Metrics.FirstOrDefault(m => m.Key == "dpc.p99_us") is { } worst
            ? UiText.Format("Kpi.DpcTooltip", BenchText.Value(worst.Value, worst.Unit))
            : null;

    internal static IReadOnlyList<CategoryRow> BuildCategories(MachineState state)
    {
        // Ordinal set of drifted tweak ids; ScoreCalculator.IsInPlace uses it to decide which
        // tweaks count as in place.
        var drifted = state.Audit.Drift.Select(d => d.TweakId).ToHashSet(StringComparer.Ordinal);

        var rows = new List<CategoryRow>();
        // Rows follow the order of the category key; each group holds every catalog tweak of that
        // category.
        foreach (var group in state.Audit.Catalog.Tweaks.GroupBy(t => t.Definition.Category).OrderBy(g => g.Key))
        {
            var applicable = group.Where(ScoreCalculator.IsRelevant).ToList();
            var inPlace = applicable.Count(t => ScoreCalculator.IsInPlace(t, drifted));
            // Drift is counted over the whole group, not only relevant tweaks, so drift on an
            // irrelevant tweak still turns a row that has relevant tweaks to Warning.
            var drift = state.Audit.Drift.Count(d => group.Any(t => t.Definition.Id == d.TweakId));

            // Example: 5 relevant, 5 in place and 0 drift gives Info in Success tone. 5 relevant
            // with 4 in place, or with any drift, gives Warning.
            var result = applicable.Count == 0
                ? new StatusText(UiText.Get("Category.NothingRelevant"), Tone.Faint)
                : drift == 0 && inPlace == applicable.Count
                    ? new StatusText(DomainText.Level(FindingLevel.Info), Tone.Success)
                    : new StatusText(DomainText.Level(FindingLevel.Warning), Tone.Warning);

            // A drift count of 0 or 1 uses the singular text key and 2 or more uses the plural
            // one; the last column is always a dash.
            rows.Add(new CategoryRow(DomainText.Category(group.Key).ToUpper(System.Globalization.CultureInfo.CurrentCulture),
                result,
                applicable.Count == 0 ? "—" : $"{inPlace} / {applicable.Count}",
                UiText.Format(drift <= 1 ? "Category.Drift" : "Category.Drifts", drift),
                // Тренда пока нет.
                "—"));
        }

        return rows;
    }

}
