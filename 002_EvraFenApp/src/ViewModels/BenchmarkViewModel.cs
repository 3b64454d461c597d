/*
 * View model for the benchmarks page. It builds a bench request from the form fields, runs it on a
 * background task through the engine, shows the measured metrics, then saves the run and awaits
 * the host's reload callback. Update stores the freshly read MachineState and rebuilds the
 * comparison groups and history from it; preflight, running and export all read that stored state.
 * IsRunning decides whether the three commands are enabled, and _preflightVersion orders the
 * background preflight checks so that only the newest one publishes its result.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;

using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Bench;
using EvraFen.Bench.Analysis;
using EvraFen.Bench.Idle;
using EvraFen.Bench.Model;
using EvraFen.Bench.Network;
using EvraFen.App.Localization;
using EvraFen.Core.Engine;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

/// <summary>The BENCHMARKS page.
///
/// The page reads the machine's journal, which the benches write into, and compares the
/// baseline runs with the runs made after the changes.</summary>
public sealed class BenchmarkViewModel : ObservableObject, IPage
{
    public const string PageKey = "benchmark";

    private readonly AppEngine _engine;
    private readonly IUserInteraction _ui;
    /// <summary>
    /// Awaited only after a run has been saved successfully.
    /// </summary>
    private readonly Func<Task> _reload;

    private MachineState? _state;
    private BenchKind _kind;
    private bool _isAfter;
    /// <summary>
    /// Text of a seconds count; BuildRequest accepts 5 to 600 inclusive.
    /// </summary>
    private string _duration = "60";
    private string _process = string.Empty;
    /// <summary>
    /// Joined with ", "; BuildRequest splits on comma, semicolon and space, so the default text
    /// parses back into the same entries.
    /// </summary>
    private string _targets = string.Join(", ", NetworkBench.DefaultPublicTargets);
    private IReadOnlyList<string> _preflight = [];
    /// <summary>
    /// Incremented each time a preflight check starts; a check publishes its result only if this
    /// still equals the number it took.
    /// </summary>
    private int _preflightVersion;
    private StatusText? _status;
    private bool _isRunning;
    /// <summary>
    /// Non-null only while a run is in progress; CancelCommand cancels it, and RunAsync clears it
    /// in its finally block.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    private IReadOnlyList<MetricLine> _lastResult = [];
    private string? _lastTitle;
    private IReadOnlyList<ComparisonGroup> _groups = [];
    private IReadOnlyList<HistoryLine> _history = [];
    private string? _unreadable;

    public BenchmarkViewModel(AppEngine engine, IUserInteraction ui, Func<Task> reload)
    {
        _engine = engine;
        _ui = ui;
        _reload = reload;
        // Creates one option per BenchKind value, each with Select as its callback. The first
        // option is marked selected without calling Select, so _kind keeps default(BenchKind).
        Kinds = [.. Enum.GetValues<BenchKind>().Select(k => new BenchKindOption(k, Select))];
        Kinds[0].IsSelected = true;

        // The BenchAvailable part of this condition is re-evaluated only when a command refresh
        // happens, such as on IsRunning changes.
        RunCommand = new AsyncCommand(RunAsync,
            () => !IsRunning && _engine.BenchAvailable);
        CancelCommand = new RelayCommand(() => _cancellation?.Cancel(), () => IsRunning);
        // Export needs a state, so Update refreshes this command once it stores one.
        ExportCommand = new AsyncCommand(ExportAsync, () => !IsRunning && _state is not null);
    }

    public string Key => PageKey;

    public IReadOnlyList<BenchKindOption> Kinds { get; }
    public BenchKind SelectedKind => _kind;
    /// <summary>
    /// The resource key is built from the enum member name, for example "Bench.Help.Dpc" for
    /// BenchKind.Dpc.
    /// </summary>
    public string KindHelp => UiText.Get($"Bench.Help.{_kind}");

    /// <summary>
    /// These three flags also decide which fields BuildRequest validates and copies into the
    /// request.
    /// </summary>
    public bool ShowDuration => _kind is BenchKind.Dpc or BenchKind.Frames;
    public bool ShowProcess => _kind == BenchKind.Frames;
    public bool ShowTargets => _kind == BenchKind.Network;

    public bool IsBaseline
    {
        get => !_isAfter;
        // Only a write of true acts, so unchecking one radio button of the pair leaves the phase
        // as it is.
        set { if (value) SetPhase(after: false); }
    }

    public bool IsAfter
    {
        get => _isAfter;
        set { if (value) SetPhase(after: true); }
    }

    public string DurationText { get => _duration; set => Set(ref _duration, value); }

    public string ProcessName
    {
        get => _process;
        set
        {
            // Set reports whether the value changed; the Frames preflight depends on the process
            // name, so it is checked again.
            if (Set(ref _process, value))
                RefreshPreflight();
        }
    }

    public string TargetsText { get => _targets; set => Set(ref _targets, value); }

    public IReadOnlyList<string> Preflight
    {
        get => _preflight;
        private set => Set(ref _preflight, value);
    }

    public StatusText? Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    public bool IsRunning
    {
        get => _isRunning;
        private set
        {
            // Commands are refreshed only on a real change, not on a repeated write of the same
            // value.
            if (!Set(ref _isRunning, value))
                return;

            RunCommand.Refresh();
            CancelCommand.Refresh();
            ExportCommand.Refresh();
        }
    }

    public string? LastTitle { get => _lastTitle; private set => Set(ref _lastTitle, value); }
    public IReadOnlyList<MetricLine> LastResult { get => _lastResult; private set => Set(ref _lastResult, value); }

    public IReadOnlyList<ComparisonGroup> Groups
    {
        get => _groups;
        private set => Set(ref _groups, value);
    }

    /// <summary>
    /// Computed from Groups; Update raises it by hand because the Groups setter does not.
    /// </summary>
    public bool HasNoComparison => Groups.Count == 0;

    public IReadOnlyList<HistoryLine> History
    {
        get => _history;
        private set => Set(ref _history, value);
    }

    public bool HasNoHistory => History.Count == 0;

    /// <summary>Non-null while some journal files could not be read — the page says so rather
    /// than silently showing a comparison made of fewer runs than exist.</summary>
    public string? Unreadable { get => _unreadable; private set => Set(ref _unreadable, value); }

    public AsyncCommand RunCommand { get; }
    public RelayCommand CancelCommand { get; }
    public AsyncCommand ExportCommand { get; }

    /// <summary>Rebuilt from a freshly read <paramref name="state"/>. A bench written while
    /// the app ran is in it, so a run started a page ago already counts.</summary>
    public void Update(MachineState state)
    {
        _state = state;

        // Groups come from BenchSeries.Group; the history lists every run, newest first.
        Groups = [.. BenchSeries.Group(state.BenchRuns).Select(BuildGroup)];
        History = [.. state.BenchRuns.OrderByDescending(r => r.StartedAt).Select(BuildHistory)];
        Raise(nameof(HasNoComparison));
        Raise(nameof(HasNoHistory));
        // Passes the count of unreadable files into the message; at zero the property goes back to
        // null.
        Unreadable = state.UnreadableBenchFiles > 0
            ? UiText.Format("Bench.Unreadable", state.UnreadableBenchFiles)
            : null;
        ExportCommand.Refresh();
        RefreshPreflight();
    }

    internal static ComparisonGroup BuildGroup(BenchGroup group)
    {
        // The kind name is upper-cased in the current culture, with " · " and the target appended
        // when the group has one.
        var title = BenchText.Kind(group.Kind).ToUpper(CultureInfo.CurrentCulture)
                    + (group.Target is null ? string.Empty : " · " + group.Target);
        var lines = group.Comparisons
            .Select(c => new ComparisonLine(
                BenchText.Metric(c.Key),
                BenchText.Value(c.BaselineMean, c.Unit),
                BenchText.Value(c.AfterMean, c.Unit),
                BenchText.Percent(c.DeltaPercent),
                new StatusText(BenchText.Verdict(c.Verdict), VerdictTone(c.Verdict))))
            .ToList();

        // No comparisons means a phase is missing; at least one Improved verdict gives no note;
        // otherwise the "no gain" note is shown.
        var note = group.Comparisons.Count == 0
            ? UiText.Get("Bench.NeedBothPhases")
            : group.Comparisons.Any(c => c.Verdict == Verdict.Improved)
                ? null
                : UiText.Get("Bench.NoGain");
        var runs = UiText.Format("Bench.Runs", group.Baseline.Count, group.After.Count);
        var differences = group.Differences.Select(BenchText.Precondition).ToList();

        return new ComparisonGroup(title, runs, differences, lines, note);
    }

    /// <summary>
    /// Any verdict not listed, including ones added later, is shown in the faint tone.
    /// </summary>
    internal static Tone VerdictTone(Verdict verdict) => verdict switch
    {
        Verdict.Improved => Tone.Success,
        Verdict.Regressed => Tone.Error,
        Verdict.Indicative => Tone.Info,
        _ => Tone.Faint,
    };

    private static HistoryLine BuildHistory(BenchRun run)
    {
        // Only the first two metrics of a run are shown on its history line.
        var metrics = string.Join(" · ", run.Metrics.Take(2)
            .Select(m => BenchText.Metric(m.Key) + " " + BenchText.Value(m.Value, m.Unit)));
        StatusText? warnings = run.Warnings.Count == 0
            ? null
            : new StatusText(UiText.Format("Bench.Warnings", run.Warnings.Count), Tone.Warning);

        return new HistoryLine(
            run.StartedAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture),
            BenchText.Kind(run.Kind),
            BenchText.Phase(run.Phase),
            metrics,
            warnings);
    }

    private static IReadOnlyList<MetricLine> Lines(BenchRun run) =>
        [.. run.Metrics.Select(m => new MetricLine(BenchText.Metric(m.Key), BenchText.Value(m.Value, m.Unit)))];

    /// <summary>
    /// Clears IsSelected on every other option; the flag of the chosen option itself is left as it
    /// is.
    /// </summary>
    private void Select(BenchKind kind)
    {
        _kind = kind;
        foreach (var option in Kinds.Where(o => o.Kind != kind))
            option.IsSelected = false;

        Raise(nameof(SelectedKind));
        Raise(nameof(KindHelp));
        Raise(nameof(ShowDuration));
        Raise(nameof(ShowProcess));
        Raise(nameof(ShowTargets));
        RefreshPreflight();
    }

    private void SetPhase(bool after)
    {
        // Returning early avoids raising change notifications when the phase has not changed.
        if (_isAfter == after)
            return;

        _isAfter = after;
        Raise(nameof(IsBaseline));
        Raise(nameof(IsAfter));
    }

    /// <summary>
    /// Fire-and-forget: it is called from setters, Select and Update, and nothing awaits it.
    /// </summary>
    private async void RefreshPreflight()
    {
        // A field is edited up to its last key; the first read may still be running.
        if (_state is null || !_engine.BenchAvailable)
            return;

        var kind = _kind;
        // The process name is passed only for Frames; other kinds get null.
        var target = ShowProcess ? _process.Trim() : null;
        var history = _state.BenchRuns;
        // For example, if checks 3 and 4 are both pending and check 3 finishes last, 3 no longer
        // equals 4, so its codes are dropped.
        var version = ++_preflightVersion;
        try
        {
            // The request, kind and history were captured before the await, so the background
            // check sees one consistent form. Its result is dropped if a newer check was started
            // meanwhile, whether for another kind or another process name.
            var codes = await Task.Run(() => _engine.BenchPreflight(kind, target, history));
            if (version == _preflightVersion)
                Preflight = [.. codes.Select(BenchText.Precondition)];
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or IOException or JournalIntegrityException)
        {
            // Preflight is advisory, not a gate: a journal that cannot be read must not turn
            // the page's bench controls dead. Say why they may be unreliable and keep the
            // page usable.
            if (version == _preflightVersion)
                Preflight = [ex.Message];
        }
    }

    private async Task RunAsync()
    {
        // A null request means validation failed, and BuildRequest has already set Status.
        var request = BuildRequest();
        if (request is null)
            return;

        // Network runs go ahead only after the user confirms the list of targets.
        if (request.Kind == BenchKind.Network && !ConfirmPing(request.Targets))
            return;

        // Empty history when Update has not supplied a state yet.
        var history = _state?.BenchRuns ?? [];
        // The source is disposed when the method returns; by then _cancellation is null and
        // CancelCommand is disabled.
        using var cancellation = new CancellationTokenSource();
        _cancellation = cancellation;
        IsRunning = true;
        Status = new StatusText(Running(request), Tone.Info);

        BenchRun run;
        try
        {
            // Task.Run unwraps the async lambda, so this awaits the measurement itself, including
            // its cancellation.
            run = await Task.Run(() => _engine.MeasureAsync(request, history, cancellation.Token));
        }
        catch (UnauthorizedAccessException)
        {
            Status = new StatusText(UiText.Get("Bench.NeedsAdmin"), Tone.Error);
            return;
        }
        catch (OperationCanceledException)
        {
            Status = new StatusText(UiText.Get("Bench.Cancelled"), Tone.Faint);
            return;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or TimeoutException or IOException or JournalIntegrityException)
        {
            Status = new StatusText(UiText.Format("Bench.Failed", ex.Message), Tone.Error);
            return;
        }
        finally
        {
            // Runs on every path, so the commands are re-enabled whether the run succeeds, fails
            // or is cancelled.
            _cancellation = null;
            IsRunning = false;
        }

        // Kind and phase names, each upper-cased, joined by " · ".
        LastTitle = BenchText.Kind(run.Kind).ToUpper(CultureInfo.CurrentCulture)
                    + " · " + BenchText.Phase(run.Phase).ToUpper(CultureInfo.CurrentCulture);
        LastResult = Lines(run);

        // The result is already displayed, so a failed save still leaves it visible.
        try
        {
            await Task.Run(() => _engine.SaveBench(run));
            Status = new StatusText(UiText.Get("Bench.Saved"), Tone.Success);
            // Reload only after the save succeeded.
            await _reload();
        }
        catch (NotElevatedException)
        {
            // The run was measured and shown but not written, which is reported as a warning
            // rather than an error.
            Status = new StatusText(UiText.Get("Bench.NotSaved"), Tone.Warning);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or JournalUnsafeException)
        {
            Status = new StatusText(UiText.Format("Bench.SaveFailed", ex.Message), Tone.Error);
        }
    }

    /// <summary>Built from the form, or null when it is not valid — the reason goes to <see cref="Status"/>.</summary>
    internal BenchRequest? BuildRequest()
    {
        var phase = _isAfter ? BenchPhase.After : BenchPhase.Baseline;
        // Null when there is no state or no hardware profile.
        var request = new BenchRequest(_kind, phase) { StartupItems = _state?.Profile.Hardware?.StartupItems.Count };

        if (ShowDuration)
        {
            // Parsed in the current culture; "4" and "601" are rejected, "5" and "600" accepted.
            if (!int.TryParse(_duration.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var seconds)
                || seconds is < 5 or > 600)
            {
                Status = new StatusText(UiText.Get("Bench.BadDuration"), Tone.Error);
                return null;
            }

            request = request with { Duration = TimeSpan.FromSeconds(seconds) };
        }

        if (ShowProcess)
        {
            var name = _process.Trim();
            // Rejects an empty name and any character that is invalid in a file name.
            if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                Status = new StatusText(UiText.Get("Bench.BadProcess"), Tone.Error);
                return null;
            }

            request = request with { Target = name };
        }

        if (ShowTargets)
        {
            // "a, b;c d" splits into a, b, c and d; the engine turns the entries into ping
            // targets, and an empty result is an error.
            var targets = _engine.NetworkTargets(_targets.Split([',', ';', ' '],
                StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
            if (targets.Count == 0)
            {
                Status = new StatusText(UiText.Get("Bench.NoTargets"), Tone.Error);
                return null;
            }

            request = request with { Targets = targets };
        }

        return request;
    }

    /// <summary>
    /// A non-destructive confirmation listing each target's display name and address.
    /// </summary>
    private bool ConfirmPing(IReadOnlyList<PingTarget> targets) => _ui.Confirm(new ConfirmRequest(
        UiText.Get("Bench.PingTitle"),
        UiText.Format("Bench.PingMessage", 100),
        [.. targets.Select(t => $"{BenchText.Target(t.Name)} · {t.Address}")],
        UiText.Get("Bench.PingConfirm"),
        Destructive: false));

    /// <summary>
    /// Estimated duration in seconds for the status text, per kind.
    /// </summary>
    private static string Running(BenchRequest request) => request.Kind switch
    {
        BenchKind.Dpc or BenchKind.Frames =>
            UiText.Format("Bench.Running", (int)request.Duration.TotalSeconds),
        BenchKind.Network => UiText.Format("Bench.Running",
            (int)Math.Ceiling((NetworkBench.DefaultInterval.TotalSeconds + 0.005) * request.Count * request.Targets.Count)),
        BenchKind.Idle => UiText.Format("Bench.Running", (int)IdleBench.CpuSample.TotalSeconds),
        _ => UiText.Get("Bench.RunningShort"),
    };

    private async Task ExportAsync()
    {
        if (_state is null)
            return;

        // Suggested file name stamped with the local time, formatted in the invariant culture.
        var path = _ui.AskSavePath(
            string.Create(CultureInfo.InvariantCulture, $"evrafen-rapport-{DateTime.Now:yyyyMMdd-HHmm}.html"),
            UiText.Get("Bench.ExportFilter"));
        if (path is null)
            return;

        // The state is captured before the await, so the background write uses this state even if
        // Update replaces _state meanwhile.
        var state = _state;
        try
        {
            await Task.Run(() => _engine.WriteReport(path, state));
            _ui.ShowMessage(UiText.Get("Bench.ExportTitle"), UiText.Format("Bench.Exported", path), Tone.Success);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _ui.ShowMessage(UiText.Get("Bench.ExportTitle"), UiText.Format("Bench.ExportFailed", ex.Message), Tone.Error);
        }
    }
}
