/*
 * View models for the restore page. AppliedTweakViewModel wraps one RevertItem as a row and hands
 * its revert command and selection changes back to RestoreViewModel through callbacks.
 * RestoreViewModel rebuilds its rows, drift lines and incomplete-operation names from a
 * MachineState in Update. It confirms each revert with the user, runs reverts and recovery on the
 * thread pool, collects per-tweak progress lines, then calls the reload delegate. The shared
 * IsBusy flag gates every command, including each row's. The pausable-tweak and game rows are
 * small wrappers; a game row keeps its priority in a shared GameSelections object.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Effects;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Engine;
using EvraFen.Core.Journaling;
using EvraFen.Core.Model;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

/// <summary>
/// A tweak that is applied on this machine, with the actions that reverting it would take.
/// </summary>
public sealed partial class AppliedTweakViewModel : ObservableObject
{
    private readonly RevertItem _item;
    /// <summary>
    /// Called after a selection change; the restore page passes its Refresh, so selecting a row
    /// re-evaluates CanRevertSelected.
    /// </summary>
    private readonly Action _changed;
    /// <summary>
    /// Reverts just this row; the page passes RevertOneAsync, which confirms with the user before
    /// any work starts.
    /// </summary>
    private readonly Func<AppliedTweakViewModel, Task> _revert;
    /// <summary>
    /// The page passes () =&gt; !IsBusy, so no row can start a revert while any operation runs.
    /// </summary>
    private readonly Func<bool> _canRevert;
    private bool _isSelected;
    private bool _isExpanded;
    /// <summary>
    /// Created on first read, so each row keeps one command instance; the page's Refresh may be
    /// what creates it.
    /// </summary>
    private AsyncCommand? _revertCommand;

    /// <summary>
    /// An item cannot silently represent different actions between shows (which would happen if<br/>
    /// the action list were a computed property): everything that only depends on the item is<br/>
    /// built exactly once.
    /// </summary>
    public AppliedTweakViewModel(RevertItem item, Action changed, Func<AppliedTweakViewModel, Task> revert, Func<bool> canRevert)
    {
        _item = item;
        _changed = changed;
        _revert = revert;
        _canRevert = canRevert;
        // Each action becomes a display line with its target, the original and applied values, the
        // current value, the prediction text and a tone derived from the prediction.
        Actions = new ReadOnlyCollection<ActionLine>(item.Actions.Select(a => new ActionLine(
            a.Target,
            UiText.Format("Restore.Values", a.Original, a.Applied),
            a.Current,
            DomainText.Prediction(a.Prediction),
            Tones.Of(a.Prediction))).ToList());
    }

    public string Id => _item.Definition.Id;

    public string Name => _item.Definition.Name;

    /// <summary>
    /// The first timestamp is converted to local time and shown with the current culture's short
    /// "g" pattern, next to the activation text.
    /// </summary>
    public string Meta => UiText.Format(
        "Restore.Meta",
        _item.Instance.FirstTs.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture),
        DomainText.Activation(_item.Definition.Activation));

    public string Batch => UiText.Format("Restore.Batch", _item.Instance.Batch);

    public AsyncCommand RevertCommand => _revertCommand ??= new AsyncCommand(() => _revert(this), _canRevert);

    public bool IsExpanded
    {
        get => _isExpanded;
        set => Set(ref _isExpanded, value);
    }

    public IReadOnlyList<ActionLine> Actions { get; }

    /// <summary>
    /// Computed on each read: true as soon as one action is predicted Drifted.
    /// </summary>
    public bool HasDrift => _item.Actions.Any(a => a.Prediction == RevertPrediction.Drift);

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Set reports a change only when the value differs, so assigning the same value does
            // not trigger a refresh.
            if (Set(ref _isSelected, value))
            {
                _changed();
            }
        }
    }
}

public sealed partial class RestoreViewModel : ObservableObject, IPage
{
    public const string PageKey = "restore";

    private readonly AppEngine _engine;
    private readonly IUserInteraction _ui;
    private readonly Func<Task> _reload;
    private ReportViewModel? _report;
    /// <summary>
    /// Ask is the default, so a new page prompts for each drifted value unless the user picks
    /// another policy.
    /// </summary>
    private DriftPolicy _policy = DriftPolicy.Ask;
    private bool _isBusy;
    private string? _problem;
    private IReadOnlyList<string> _incomplete = Array.Empty<string>();
    private IReadOnlyList<ActionLine> _drifts = Array.Empty<ActionLine>();

    public ObservableCollection<AppliedTweakViewModel> Items { get; } = new();

    /// <summary>
    /// Filled during a revert by Progress&lt;TweakReport&gt; callbacks, and cleared at the start of
    /// every operation.
    /// </summary>
    public ObservableCollection<ReportLine> Progress { get; } = new();

    public RestoreViewModel(AppEngine engine, IUserInteraction ui, Func<Task> reload)
    {
        _engine = engine;
        _ui = ui;
        _reload = reload;
        RevertSelectedCommand = new AsyncCommand(RevertSelectedAsync, CanRevertSelected);
        RevertAllCommand = new AsyncCommand(RevertAllAsync, CanRevertAll);
        RecoverCommand = new AsyncCommand(RecoverAsync, CanRecover);
    }

    public string Key => PageKey;

    /// <summary>
    /// A journal problem counts as content, so the page shows the error rather than the empty
    /// state; it is raised by hand in Update because it has no backing field.
    /// </summary>
    public bool IsEmpty => Items.Count == 0 && Problem is null;

    public IReadOnlyList<string> Incomplete
    {
        get => _incomplete;
        private set
        {
            if (Set(ref _incomplete, value))
            {
                Raise(nameof(HasIncomplete));
            }
        }
    }

    public bool HasIncomplete => Incomplete.Count > 0;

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

    public bool IsAsk
    {
        get => Policy == DriftPolicy.Ask;
        set => SetPolicy(value, DriftPolicy.Ask);
    }

    public bool IsRestore
    {
        get => Policy == DriftPolicy.Restore;
        set => SetPolicy(value, DriftPolicy.Restore);
    }

    public bool IsKeep
    {
        get => Policy == DriftPolicy.Keep;
        set => SetPolicy(value, DriftPolicy.Keep);
    }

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
                // Every command's CanExecute reads IsBusy, so they are all re-evaluated on each
                // change.
                Refresh();
            }
        }
    }

    public AsyncCommand RevertSelectedCommand { get; }

    public AsyncCommand RevertAllCommand { get; }

    public AsyncCommand RecoverCommand { get; }

    /// <summary>
    /// The page is rebuilt from the machine state.
    /// </summary>
    public void Update(MachineState state)
    {
        // Rows are rebuilt as new objects, so every selection and expansion resets after an
        // update.
        Items.Clear();
        // A missing revert plan gives an empty page instead of failing.
        foreach (var item in state.RevertPlan?.Items ?? Array.Empty<RevertItem>())
        {
            Items.Add(new AppliedTweakViewModel(item, Refresh, RevertOneAsync, () => !IsBusy));
        }

        Problem = state.RevertProblem is null
            ? null
            : UiText.Format("Error.Journal", state.RevertProblem);

        Incomplete = new ReadOnlyCollection<string>(state.Audit.Incomplete
            .Select(i => _engine.Context.Catalog.Find(i.TweakId)?.Name ?? i.TweakId).ToList());

        // Drift lines always use the Warning tone, whatever the drift kind.
        Drifts = new ReadOnlyCollection<ActionLine>(state.Audit.Drift.Select(d => new ActionLine(
            _engine.Context.Catalog.Find(d.TweakId)?.Name ?? d.TweakId,
            UiText.Format("Restore.Values", d.Original, d.Applied),
            d.Current,
            DomainText.Drift(d.Kind),
            Tone.Warning)).ToList());

        // Clear and Add don't raise IsEmpty; Refresh is also needed because CanRevertAll depends
        // on the row count.
        Raise(nameof(IsEmpty));
        Refresh();
    }

    private void SetPolicy(bool value, DriftPolicy policy)
    {
        if (value)
        {
            Policy = policy;
        }
    }

    /// <summary>
    /// The single name is passed explicitly, so the confirmation lists only this row, whatever
    /// other rows are selected.
    /// </summary>
    private Task RevertOneAsync(AppliedTweakViewModel item)
    {
        var selection = new RevertSelection { Ids = new[] { item.Id } };
        return RevertAsync(selection, all: false, only: new List<string> { item.Name });
    }

    private async Task RevertAsync(RevertSelection selection, bool all, List<string>? only = null)
    {
        // An explicit list wins; otherwise all rows or only the selected ones are named. Example:
        // three rows, two selected, all false gives two names and a count of 2 in the message.
        var names = only ?? (all
            ? Items.Select(i => i.Name).ToList()
            : Items.Where(i => i.IsSelected).Select(i => i.Name).ToList());
        var request = new ConfirmRequest(
            UiText.Get(all ? "Restore.ConfirmAllTitle" : "Restore.ConfirmTitle"),
            UiText.Format("Restore.ConfirmMessage", names.Count),
            names,
            UiText.Get(all ? "Restore.ConfirmAllButton" : "Restore.ConfirmButton"),
            all);

        // Declining returns before the busy state is set, so no progress is cleared and no reload
        // happens.
        if (!_ui.Confirm(request))
        {
            return;
        }

        var catalog = _engine.Context.Catalog;
        // The policy is captured now, so changing the radio buttons during the run has no effect
        // on it.
        var policy = Policy;
        // The drift question is built only under Ask, with its TweakId replaced by the catalog
        // name for display; under Restore or Keep ask is null.
        Func<DriftQuestion, bool>? ask = policy == DriftPolicy.Ask
            ? question => _ui.AskDrift(question with { TweakId = catalog.Find(question.TweakId)?.Name ?? question.TweakId })
            : null;

        // Progress<T> captures the synchronization context at construction, which happens here
        // before any await, so callbacks add lines on that context.
        var progress = new Progress<TweakReport>(
            report => Progress.Add(ReportViewModel.Line(report, catalog)));

        await RunAsync(() =>
        {
            var report = _engine.Revert(selection, policy, ask, progress);
            _ui.Notify(Celebration.Reverted(report));
            return ReportViewModel.FromRevert(report, catalog);
        }, "Restore.Busy");
    }

    /// <summary>
    /// Recovery takes no confirmation and summarises outcomes. Example: three recovered tweaks with
    /// two Succeeded give counts 2 and 1.
    /// </summary>
    private Task RecoverAsync()
    {
        return RunAsync(() =>
        {
            var recovery = _engine.Recover();
            var title = UiText.Get("Restore.RecoveryTitle");
            var lines = recovery.Recovered.Select(t => ReportViewModel.Line(t, _engine.Context.Catalog)).ToList();
            return new ReportViewModel(
                title,
                new ReadOnlyCollection<ReportLine>(lines),
                UiText.Format(
                    "Report.Summary",
                    recovery.Recovered.Count(t => t.Outcome == TweakOutcome.RolledBack),
                    recovery.Recovered.Count(t => t.Outcome != TweakOutcome.RolledBack)));
        }, "Restore.Recovering");
    }

    /// <summary>
    /// One operation at a time: the page must not look free while a restore is running.
    /// </summary>
    private async Task RunAsync(Func<ReportViewModel> operation, string busyKey)
    {
        // The busy flag is set first so every command is disabled before the old progress and
        // report are cleared.
        IsBusy = true;
        Progress.Clear();
        Report = null;
        try
        {
            Report = await Task.Run(operation);
        }
        catch (Exception e) when (EngineErrors.Describe(e) is { } message)
        {
            _ui.ShowMessage(UiText.Get(busyKey + "Failed"), message, Tone.Error);
        }
        finally
        {
            IsBusy = false;
        }

        // The reload runs after success or a handled failure, once IsBusy is already false.
        await _reload();
    }

    /// <summary>
    /// Row commands are refreshed too, because each one's CanExecute depends on IsBusy.
    /// </summary>
    private void Refresh()
    {
        RevertSelectedCommand.Refresh();
        RevertAllCommand.Refresh();
        RecoverCommand.Refresh();
        foreach (var item in Items)
        {
            item.RevertCommand.Refresh();
        }
    }

    private Task RevertSelectedAsync()
    {
        // The selection passes the ids of the checked rows, while the confirmation shows their
        // names.
        return RevertAsync(new RevertSelection { Ids = Items.Where(i => i.IsSelected).Select(i => i.Id).ToList() }, all: false);
    }

    private bool CanRevertSelected()
    {
        return !IsBusy && Items.Any(i => i.IsSelected);
    }

    private Task RevertAllAsync()
    {
        return RevertAsync(RevertSelection.Everything, all: true);
    }

    private bool CanRevertAll()
    {
        return !IsBusy && Items.Count > 0;
    }

    private bool CanRecover()
    {
        return !IsBusy && Incomplete.Count > 0;
    }
}

/// <summary>
/// A plain row with a selection flag; unlike the applied-tweak row, it has no callback, so toggling
/// it notifies nothing else.
/// </summary>
public sealed partial class PausableTweakViewModel : ObservableObject
{
    private readonly TweakDefinition _definition;
    private bool _isSelected;

    public PausableTweakViewModel(TweakDefinition definition)
    {
        _definition = definition;
    }

    public string Id => _definition.Id;

    public string Name => _definition.Name;

    public string Why => _definition.Why;

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }
}

public sealed partial class ModuloxGameViewModel : ObservableObject
{
    /// <summary>
    /// The priority flag lives in this shared object, keyed by executable, not in the row.
    /// </summary>
    private readonly GameSelections _selections;

    public ModuloxGameViewModel(string executable, string name, GameSelections selections)
    {
        Executable = executable;
        // A null name falls back to the executable.
        Name = name ?? executable;
        _selections = selections;
    }

    public string Executable { get; }

    public string Name { get; }

    public bool IsPriority
    {
        get => _selections.HasPriority(Executable);
        // The setter raises no notification itself; Sync re-raises IsPriority and PriorityChip
        // from the shared selection.
        set => _selections.SetPriority(Executable, value);
    }

    /// <summary>
    /// With priority on, the level text key is built from the shared PriorityLevel; otherwise the
    /// Normal level is shown.
    /// </summary>
    public string PriorityChip => UiText.Format(
        "Library.PriorityChip",
        UiText.Get(IsPriority ? "Library.Level." + _selections.PriorityLevel : "Library.Level.Normal"));

    /// <summary>
    /// A toggle that was not clicked: reread from the live selection, nothing else.
    /// </summary>
    public void Sync()
    {
        Raise(nameof(IsPriority));
        Raise(nameof(PriorityChip));
    }
}
