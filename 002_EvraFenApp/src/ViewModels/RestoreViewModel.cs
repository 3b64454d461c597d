/*
 * The recovery page fills its rows, problem text, unfinished applies and drifted settings from a
 * MachineState passed to Update. Its three commands confirm where needed and then run one engine
 * call through RunAsync. RunAsync marks the page busy, clears the previous progress and report,
 * and runs the call on the thread pool. It then shows the report or a described error, clears the
 * busy flag and awaits the reload callback. Refresh re-evaluates each command's CanExecute
 * whenever busy state, rows or ticks change.
 */
using System.Collections.ObjectModel;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Engine;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

/// <summary>The recovery and restore screen: what a session left unfinished, the settings that drifted, and the tweaks that can be withdrawn — with the revert report as it runs.</summary>
public sealed class RestoreViewModel : ObservableObject, IPage
{
    public const string PageKey = "restore";

    private readonly AppEngine _engine;
    private readonly IUserInteraction _ui;
    private readonly Func<Task> _reload;
    private string? _problem;
    private ReportViewModel? _report;
    private bool _isBusy;
    private DriftPolicy _policy = DriftPolicy.Ask;
    private IReadOnlyList<string> _incomplete = [];
    private IReadOnlyList<ActionLine> _drifts = [];

    public RestoreViewModel(AppEngine engine, IUserInteraction ui, Func<Task> reload)
    {
        _engine = engine;
        _ui = ui;
        _reload = reload;
        // The selected ids are read when the command runs, not when it is built, so later ticks
        // count. The command is enabled only when idle and at least one row is ticked.
        RevertSelectedCommand = new AsyncCommand(() => RevertAsync(new RevertSelection { Ids = [.. Items.Where(i => i.IsSelected).Select(i => i.Id)] }, all: false), () => !IsBusy && Items.Any(i => i.IsSelected));
        RevertAllCommand = new AsyncCommand(() => RevertAsync(RevertSelection.Everything, all: true), () => !IsBusy && Items.Count > 0);
        RecoverCommand = new AsyncCommand(RecoverAsync, () => !IsBusy && Incomplete.Count > 0);
    }

    public ObservableCollection<AppliedTweakViewModel> Items { get; } = [];

    /// <summary>The live report the revert feeds while it runs.</summary>
    public ObservableCollection<ReportLine> Progress { get; } = [];

    public string Key => PageKey;

    /// <summary>Shows the empty state — nothing is applied and nothing unfinished.</summary>
    public bool IsEmpty => Items.Count == 0 && Problem is null;

    /// <summary>Applies that never confirmed — the only place they can be finished.</summary>
    public IReadOnlyList<string> Incomplete
    {
        get => _incomplete;
        private set
        {
            // HasIncomplete has no field of its own, so it is raised here whenever Set reports a
            // change.
            if (Set(ref _incomplete, value))
            {
                Raise(nameof(HasIncomplete));
            }
        }
    }

    public bool HasIncomplete => Incomplete.Count > 0;

    /// <summary>Settings the system changed after an apply.</summary>
    public IReadOnlyList<ActionLine> Drifts
    {
        get => _drifts;
        private set
        {
            if (Set(ref _drifts, value))
            {
                Raise(nameof(HasDrifts));
            }
        }
    }

    public bool HasDrifts => Drifts.Count > 0;

    public string? Problem
    {
        get => _problem;
        private set => Set(ref _problem, value);
    }

    /// <summary>What to do with a setting the system changed after an apply.</summary>
    public DriftPolicy Policy
    {
        get => _policy;
        set
        {
            if (Set(ref _policy, value))
            {
                Raise(nameof(IsAsk));
                Raise(nameof(IsRestore));
                Raise(nameof(IsKeep));
            }
        }
    }

    /// <summary>
    /// These three booleans back a radio group over the single Policy value.
    /// </summary>
    public bool IsAsk { get => Policy == DriftPolicy.Ask; set => SetPolicy(value, DriftPolicy.Ask); }

    public bool IsRestore { get => Policy == DriftPolicy.Restore; set => SetPolicy(value, DriftPolicy.Restore); }

    public bool IsKeep { get => Policy == DriftPolicy.Keep; set => SetPolicy(value, DriftPolicy.Keep); }

    public ReportViewModel? Report
    {
        get => _report;
        private set => Set(ref _report, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (Set(ref _isBusy, value))
            {
                // Refreshing here greys out all three commands for the length of a run and
                // re-enables them afterwards.
                Refresh();
            }
        }
    }

    public AsyncCommand RevertSelectedCommand { get; }

    public AsyncCommand RevertAllCommand { get; }

    public AsyncCommand RecoverCommand { get; }

    /// <summary>Shows what the machine's record of its tweaks reports.</summary>
    public void Update(MachineState state)
    {
        Items.Clear();
        // A missing revert plan is treated as an empty one, which leaves the list blank.
        foreach (RevertItem item in state.RevertPlan?.Items ?? [])
        {
            // Each row gets Refresh so ticking it can re-evaluate the revert-selected command.
            Items.Add(new AppliedTweakViewModel(item, Refresh));
        }

        Problem = state.RevertProblem is null ? null : UiText.Format("Error.Journal", state.RevertProblem);
        // The catalog name is used where the tweak is known, otherwise the raw tweak id.
        Incomplete = [.. state.Audit.Incomplete.Select(i => _engine.Context.Catalog.Find(i.TweakId)?.Name ?? i.TweakId)];
        Drifts = [.. state.Audit.Drift.Select(d => new ActionLine($"{d.TweakId} · {d.Target}", UiText.Format("Restore.Values", d.Original, d.Applied), d.Current, DomainText.Drift(d.Kind), Tone.Warning))];
        // IsEmpty depends on Items and Problem, and neither raises it, so it is raised here by
        // hand.
        Raise(nameof(IsEmpty));
        Refresh();
    }

    private void SetPolicy(bool value, DriftPolicy policy)
    {
        // Only a true value is acted on. When another radio becomes checked, this one receives
        // false, and ignoring it leaves the new choice in place.
        if (value)
        {
            Policy = policy;
        }
    }

    private async Task RevertAsync(RevertSelection selection, bool all)
    {
        // The names are gathered before confirming, and their count feeds the confirm message.
        IReadOnlyList<string> names = all ? [.. Items.Select(i => i.Name)] : [.. Items.Where(i => i.IsSelected).Select(i => i.Name)];
        var request = new ConfirmRequest(UiText.Get(all ? "Restore.ConfirmAllTitle" : "Restore.ConfirmTitle"), UiText.Format("Restore.ConfirmMessage", names.Count), names, UiText.Get(all ? "Restore.ConfirmAllButton" : "Restore.ConfirmButton"), all);
        if (!_ui.Confirm(request))
        {
            return;
        }

        ITweakLookup catalog = _engine.Context.Catalog;
        // The policy is read on the UI thread before the run starts. A change made mid-run
        // therefore does not affect it, and the drift question callback is passed only under Ask.
        DriftPolicy policy = Policy;
        Func<DriftQuestion, bool>? ask = policy == DriftPolicy.Ask ? _ui.AskDrift : null;
        // Progress<T> posts to the context captured at construction, so report lines are added on
        // the UI thread.
        var progress = new Progress<TweakReport>(r => Progress.Add(ReportViewModel.Line(r, catalog)));
        await RunAsync(() =>
        {
            RevertReport outcome = _engine.Revert(selection, policy, ask, progress);
            _ui.Notify(Celebration.Reverted(outcome));
            return ReportViewModel.FromRevert(outcome, catalog);
        }, "Restore.Busy");
    }

    /// <summary>Acts on every apply that never confirmed — restore and verify each.</summary>
    private Task RecoverAsync() => RunAsync(() =>
    {
        RecoveryReport outcome = _engine.Recover();
        string title = UiText.Get("Restore.RecoveryTitle");
        var lines = outcome.Recovered.Select(t => ReportViewModel.Line(t, _engine.Context.Catalog)).ToList();
        // The summary counts Applied outcomes as successes and every other outcome as failures.
        // For example, three recovered tweaks with two Applied give 2 and 1.
        return new ReportViewModel(title, lines, UiText.Format("Report.Summary", outcome.Recovered.Count(t => t.Outcome == TweakOutcome.Applied), outcome.Recovered.Count(t => t.Outcome != TweakOutcome.Applied)));
    }, "Restore.Recovering");

    private async Task RunAsync(Func<ReportViewModel> operation, string busyKey)
    {
        IsBusy = true;
        Progress.Clear();
        // The old report is cleared first, so a failed run does not leave the previous result on
        // screen.
        Report = null;
        try
        {
            Report = await Task.Run(operation);
        }
        catch (Exception exception) when (EngineErrors.Describe(exception) is { } message)
        {
            // The title key is the busy key plus "Failed", for example "Restore.BusyFailed".
            _ui.ShowMessage(UiText.Get($"{busyKey}Failed"), message, Tone.Error);
        }
        finally
        {
            IsBusy = false;
        }

        // The reload runs after a success and after a handled failure alike.
        await _reload();
    }

    private void Refresh()
    {
        RevertSelectedCommand.Refresh();
        RevertAllCommand.Refresh();
        RecoverCommand.Refresh();
    }
}
