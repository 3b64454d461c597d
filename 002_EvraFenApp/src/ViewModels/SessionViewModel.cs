/*
 * Drives the game-mode page. Update takes a MachineState snapshot and rebuilds the agent card, the
 * game list, the purge fields, the pausable tweaks and the issues from it. The game list lives in
 * a GameSelections object: edits in the text editor push into it, its Changed events pull back
 * into the editor, and _syncing stops each side from echoing the other. Save, purge, install and
 * remove run engine work on the thread pool while IsBusy disables all four commands. Save, install
 * and remove then await the reload callback, except when they are refused or cancelled.
 */
using System.Collections.ObjectModel;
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
/// Le mode jeu et ses options : l'agent, la liste des jeux et leur priorité, la purge de la
/// mémoire en attente et les tweaks mis en pause pendant le jeu.
/// </summary>
public sealed class SessionViewModel : ObservableObject, IPage
{
    public const string PageKey = "session";

    private readonly AppEngine _engine;
    private readonly IUserInteraction _ui;
    /// <summary>
    /// Awaited after a successful save, install or remove, and also when applying priorities fails.
    /// </summary>
    private readonly Func<Task> _reload;
    /// <summary>
    /// The last snapshot given to Update, or null before the first call; ShowRows then finds no
    /// game names.
    /// </summary>
    private MachineState? _state;

    /// <summary>Les onglets de la page ; la clé « » les montre tous.</summary>
    public ObservableCollection<TabFilter> Sections { get; } = [];

    /// <summary>
    /// An empty key means All, which matches the first tab; the Show properties test against it.
    /// </summary>
    private string _section = string.Empty;

    /// <summary>La carte de l'agent — null s'il n'y en a pas au catalogue.</summary>
    private TweakCardViewModel? _agentCard;

    private bool _agentInstalled;
    private bool _agentRunning;
    private string _agentStatus = string.Empty;

    public EditableListViewModel Games { get; }

    public string GamesText
    {
        get => Games.Text;
        set => Games.Text = value;
    }

    public ObservableCollection<ModuloxGameViewModel> GameRows { get; } = [];
    public ObservableCollection<PausableTweakViewModel> Pausable { get; } = [];
    public ObservableCollection<string> Issues { get; } = [];

    private bool _purgeStandby;
    private string _thresholdText = string.Empty;
    private string _intervalText = string.Empty;
    private bool _isBusy;
    private ReportViewModel? _report;
    /// <summary>
    /// This object may be shared with other pages when one is passed in. _ownsSelections is true
    /// only when this view model created it, and only then does Update reset it from the snapshot,
    /// so a shared selection keeps changes made elsewhere.
    /// </summary>
    private readonly GameSelections _selections;
    private readonly bool _ownsSelections;
    /// <summary>
    /// True while one side of the editor/selection sync writes into the other, so the handler that
    /// would echo the change returns early.
    /// </summary>
    private bool _syncing;

    public SessionViewModel(AppEngine engine, IUserInteraction ui, Func<Task> reload,
        GameSelections? selections = null)
    {
        _engine = engine;
        _ui = ui;
        _reload = reload;
        _ownsSelections = selections is null;
        _selections = selections ?? new GameSelections();
        // Selection changes from any holder flow back into the editor through OnSelectionsChanged.
        _selections.Changed += OnSelectionsChanged;

        // A null AgentCard makes the Kind comparison false, so install stays disabled until Update
        // finds the agent in the catalog and judges it Pertinent.
        InstallAgentCommand = new AsyncCommand(InstallAgentAsync, () => !IsBusy && !AgentInstalled && AgentCard?.Kind == PertinenceKind.Pertinent);
        RemoveAgentCommand = new AsyncCommand(RemoveAgentAsync, () => !IsBusy && AgentInstalled);
        SaveCommand = new AsyncCommand(SaveAsync, () => !IsBusy);

        Games = new EditableListViewModel(OnGamesEdited, ui, executables: true);

        // The empty key comes first, so Sections[0] is the All tab.
        foreach (var (key, key2) in new[] { ("", "Filter.All"), ("Agent", "Session.TabAgent"), ("Games", "Session.TabGames"), ("Memory", "Session.TabMemory"), ("Tasks", "Session.TabTasks") })
        {
            Sections.Add(new TabFilter(key, UiText.Get(key2), OnSection));
        }

        // Called only after every tab exists; the empty _section set above already matches this
        // All tab.
        Sections[0].Restore();

        PurgeNowCommand = new AsyncCommand(PurgeNowAsync, () => !IsBusy);
    }

    public string Key => PageKey;

    /// <summary>
    /// A panel shows when All or its own tab is chosen: the key "Games" makes only ShowGames true.
    /// </summary>
    public bool ShowAgent => _section is "" or "Agent";
    public bool ShowGames => _section is "" or "Games";
    public bool ShowMemory => _section is "" or "Memory";
    public bool ShowTasks => _section is "" or "Tasks";

    /// <summary>
    /// Tab callback. It stores the key and clears the other tabs so only one stays selected, then
    /// raises all four flags because any of them may have flipped.
    /// </summary>
    private void OnSection(TabFilter tab)
    {
        _section = tab.Key;
        foreach (var other in Sections.Where(s => s != tab)) other.IsSelected = false;

        Raise(nameof(ShowAgent));
        Raise(nameof(ShowGames));
        Raise(nameof(ShowMemory));
        Raise(nameof(ShowTasks));
    }

    public TweakCardViewModel? AgentCard
    {
        get => _agentCard;
        private set => Set(ref _agentCard, value);
    }

    public bool AgentInstalled
    {
        get => _agentInstalled;
        private set => Set(ref _agentInstalled, value);
    }

    public bool AgentRunning
    {
        get => _agentRunning;
        private set => Set(ref _agentRunning, value);
    }

    public string AgentStatus
    {
        get => _agentStatus;
        private set => Set(ref _agentStatus, value);
    }

    public bool PurgeStandby
    {
        get => _purgeStandby;
        set => Set(ref _purgeStandby, value);
    }

    public string ThresholdText
    {
        get => _thresholdText;
        set => Set(ref _thresholdText, value);
    }

    public string IntervalText
    {
        get => _intervalText;
        set => Set(ref _intervalText, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        // Set returns true only on a real change, so the commands re-check CanExecute only when
        // the flag flips.
        private set { if (Set(ref _isBusy, value)) { RefreshCommands(); } }
    }

    public ReportViewModel? Report
    {
        get => _report;
        private set => Set(ref _report, value);
    }

    public AsyncCommand InstallAgentCommand { get; }
    public AsyncCommand RemoveAgentCommand { get; }
    public AsyncCommand SaveCommand { get; }
    public AsyncCommand PurgeNowCommand { get; }

    public void Update(MachineState state)
    {
        _state = state;

        var agent = state.Audit.Catalog.Tweaks.FirstOrDefault(t => t.Definition.Id == "session.agent");
        // A new card is built on each update and gets RefreshCommands, so changes made through the
        // card re-check the install command.
        AgentCard = agent is null ? null : new TweakCardViewModel(agent, state, _ui, RefreshCommands);
        // The agent counts as installed when the audit's active list holds its id, whatever the
        // catalog card says.
        AgentInstalled = state.Audit.Active.Any(a => a.TweakId == "session.agent");
        AgentStatus = UiText.Get(state.AgentRunning ? "Session.AgentRunning" : "Session.AgentNotRunning");
        AgentRunning = state.AgentRunning;

        var session = state.SessionSettings;
        if (_ownsSelections)
        {
            // Only an owned selection is reset; a shared one keeps its pending edits across
            // updates.
            _selections.Reset(session.Games, state.Priority);
        }

        // Clearing the rows makes ShowRows rebuild them with names from the new snapshot, unless
        // the selection is empty, in which case there are no rows to build.
        GameRows.Clear();
        ShowSelections();
        PurgeStandby = session.PurgeStandby;
        // Current culture is used here and in ReadSettings, so the round trip parses back.
        ThresholdText = session.PurgeThresholdMb.ToString(System.Globalization.CultureInfo.CurrentCulture);
        IntervalText = session.PurgeIntervalMinutes.ToString(System.Globalization.CultureInfo.CurrentCulture);

        Pausable.Clear();
        // Candidates come from the engine's full catalog rather than from the snapshot; the ids
        // saved in the settings only tick the boxes.
        foreach (var tweak in _engine.Context.Catalog.All.Where(GameSession.IsPausable))
        {
            // The id match is ordinal and case-sensitive.
            Pausable.Add(new PausableTweakViewModel(tweak) { IsSelected = session.PauseTweaks.Contains(tweak.Id, System.StringComparer.Ordinal) });
        }

        Issues.Clear();
        foreach (var issue in state.SessionIssues)
        {
            Issues.Add(DomainText.SessionIssue(issue));
        }

        RefreshCommands();
    }

    #region Liste des jeux

    /// <summary>L'éditeur a changé : la sélection le suit, puis les lignes.</summary>
    private void OnGamesEdited()
    {
        // Raised even while syncing, so the bound text always tracks the editor.
        Raise(nameof(GamesText));

        // The edit came from ShowSelections writing the selection into the editor; pushing it back
        // would loop.
        if (_syncing)
        {
            return;
        }

        _syncing = true;
        try
        {
            _selections.ReplaceModulox(Games.Values);
        }
        finally
        {
            _syncing = false;
        }

        // Runs outside the guard, so the rows follow the new selection.
        ShowRows();
    }

    private void OnSelectionsChanged(SelectionKind kind)
    {
        if (_syncing)
        {
            return;
        }

        ShowSelections();
    }

    /// <summary>Reporte la sélection vers l'éditeur, puis les lignes.</summary>
    private void ShowSelections()
    {
        // The comparison ignores case, so "Game.exe" against "game.exe" leaves the editor text
        // untouched. Only a real difference rewrites it, under _syncing so that OnGamesEdited does
        // not push it back.
        if (!Games.Values.SequenceEqual(_selections.Modulox, System.StringComparer.OrdinalIgnoreCase))
        {
            _syncing = true;
            try
            {
                Games.Replace(_selections.Modulox);
            }
            finally
            {
                _syncing = false;
            }
        }

        ShowRows();
    }

    /// <summary>Rebâtit les lignes si elles ne suivent plus la sélection, puis les synchronise toutes.</summary>
    private void ShowRows()
    {
        // Rows are rebuilt only when the executables differ in content or order; otherwise the
        // existing rows are kept and Sync refreshes them.
        if (!GameRows.Select(r => r.Executable).SequenceEqual(_selections.Modulox, System.StringComparer.OrdinalIgnoreCase))
        {
            GameRows.Clear();
            foreach (var executable in _selections.Modulox)
            {
                // The display name comes from the first game in the snapshot that lists this
                // executable; it is null when none matches or before the first Update.
                var name = _state?.Games
                    .FirstOrDefault(g => g.Executables.Contains(executable, System.StringComparer.OrdinalIgnoreCase))
                    ?.Name;
                GameRows.Add(new ModuloxGameViewModel(executable, name, _selections));
            }
        }

        foreach (var row in GameRows)
        {
            row.Sync();
        }
    }

    #endregion

    #region Actions

    /// <summary>Les réglages tels que l'utilisateur les a saisis, et ce qu'on leur trouve à redire.</summary>
    public (GameSessionSettings Settings, IReadOnlyList<SessionSettingsIssue> Issues) ReadSettings()
    {
        var issues = new List<SessionSettingsIssue>();

        // NumberStyles.Integer allows only whitespace and a leading sign, so "1,024" fails. A
        // failed parse records ThresholdOutOfRange and falls back to 1024, so settings can still
        // be built and validated.
        if (!int.TryParse(ThresholdText.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out var threshold))
        {
            issues.Add(new(SessionSettingsProblem.ThresholdOutOfRange, ThresholdText));
            threshold = 1024;
        }

        if (!int.TryParse(IntervalText.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out var interval))
        {
            issues.Add(new(SessionSettingsProblem.IntervalOutOfRange, IntervalText));
            // The same rule applies here, with a fallback of 10.
            interval = 10;
        }

        var settings = new GameSessionSettings
        {
            Games = GamesText
                .Split('\n', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToList(),
            PurgeStandby = PurgeStandby,
            PurgeThresholdMb = threshold,
            PurgeIntervalMinutes = interval,
            PauseTweaks = Pausable.Where(p => p.IsSelected).Select(p => p.Id).ToList(),
        };

        // Engine validation is appended after the parse issues, so the fallback values get checked
        // too.
        issues.AddRange(_engine.ValidateSession(settings));

        return (settings, issues);
    }

    private async Task SaveAsync()
    {
        var (settings, issues) = ReadSettings();
        // The new list replaces the issues shown, and any issue at all stops the save.
        Issues.Clear();
        foreach (var issue in issues)
        {
            Issues.Add(DomainText.SessionIssue(issue));
        }

        if (issues.Count > 0)
        {
            return;
        }

        var state = _state;
        // Priority changes are measured against the snapshot from the last Update.
        var changed = GameListChanges.PriorityChanged(state, _selections);
        // A confirmation is asked for only when priorities changed; cancelling returns before
        // IsBusy is set.
        if (changed && !_ui.Confirm(new(
            UiText.Get("Library.ConfirmTitle"),
            UiText.Get("Library.ConfirmMessage"),
            GameListChanges.Details(state, _selections),
            UiText.Get("Library.ConfirmButton"))))
        {
            return;
        }

        IsBusy = true;
        Report = null;
        try
        {
            // Priorities are applied first. On failure the page reloads and the session settings
            // are not saved; finally still clears IsBusy.
            if (changed && !await GameListChanges.ApplyPriorityAsync(_engine, _ui, state, _selections, r => Report = r))
            {
                await _reload();
                return;
            }

            await Task.Run(() => _engine.SaveSession(settings));
        }
        catch (Exception ex) when (EngineErrors.Describe(ex) is { } message)
        {
            _ui.ShowMessage(UiText.Get("Session.SaveRefusedTitle"), message, Tone.Error);
            return;
        }
        finally
        {
            IsBusy = false;
        }

        // Reached only on success, after IsBusy is already cleared.
        _ui.ShowMessage(UiText.Get("Session.SavedTitle"), UiText.Get("Session.SavedMessage"), Tone.Success);
        await _reload();
    }

    private async Task PurgeNowAsync()
    {
        IsBusy = true;
        try
        {
            // The purge does not reload the page; it only reports the before and after figures.
            var (before, after) = await Task.Run(_engine.PurgeStandby);
            _ui.ShowMessage(
                UiText.Get("Session.PurgedTitle"),
                UiText.Format("Session.PurgedMessage", Megabytes(before), Megabytes(after)),
                Tone.Success);
        }
        catch (Exception ex) when (EngineErrors.Describe(ex) is { } message)
        {
            _ui.ShowMessage(UiText.Get("Session.RefusedTitle"), message, Tone.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Whole mebibytes, truncated: 3,670,016 bytes gives "3", and null gives "?".
    /// </summary>
    private static string Megabytes(ulong? bytes) => bytes is { } b ? (b / (1024 * 1024)).ToString("N0", System.Globalization.CultureInfo.CurrentCulture) : "?";

    private async Task InstallAgentAsync()
    {
        // This is not null here because the command needs AgentCard, which only Update sets.
        var state = _state!;
        var definition = AgentCard!.Definition;
        IsBusy = true;
        Report = null;
        var catalog = _engine.Context.Catalog;

        try
        {
            // The plan covers this single definition with the current profile and an empty
            // dictionary.
            var plan = await Task.Run(() => _engine.Plan(
                new[] { definition },
                state.Profile,
                new Dictionary<string, IReadOnlyDictionary<string, string>>()));

            // An empty plan returns silently. Both this return and a cancel skip the reload while
            // finally clears IsBusy.
            if (!plan.ToApply.Any() || !_ui.Confirm(new(
                UiText.Get("Session.InstallTitle"),
                UiText.Get("Session.InstallMessage"),
                new[] { definition.What, definition.Tradeoff },
                UiText.Get("Session.InstallButton"))))
            {
                return;
            }

            var report = await Task.Run(() => _engine.Apply(plan));
            Report = ReportViewModel.FromBatch(report, catalog);
            _ui.Notify(Celebration.Applied(report));
        }
        catch (Exception ex) when (EngineErrors.Describe(ex) is { } message)
        {
            _ui.ShowMessage(UiText.Get("Session.RefusedTitle"), message, Tone.Error);
            return;
        }
        finally
        {
            IsBusy = false;
        }

        // The page reloads only after the agent has been applied.
        await _reload();
    }

    private async Task RemoveAgentAsync()
    {
        // The confirmation comes before IsBusy, so cancelling leaves the state untouched.
        if (!_ui.Confirm(new(
            UiText.Get("Session.RemoveTitle"),
            UiText.Get("Session.RemoveMessage"),
            System.Array.Empty<string>(),
            UiText.Get("Session.RemoveButton"))))
        {
            return;
        }

        IsBusy = true;
        Report = null;
        var catalog = _engine.Context.Catalog;
        try
        {
            var selection = new RevertSelection { Ids = new[] { "session.agent" } };
            // The revert and the report built from it both run on the worker thread.
            Report = await Task.Run(() => ReportViewModel.FromRevert(_engine.Revert(selection), catalog));
        }
        catch (Exception ex) when (EngineErrors.Describe(ex) is { } message)
        {
            _ui.ShowMessage(UiText.Get("Session.RefusedTitle"), message, Tone.Error);
            return;
        }
        finally
        {
            IsBusy = false;
        }

        await _reload();
    }

    /// <summary>
    /// Re-evaluates CanExecute for all four commands after busy, agent or card state changes.
    /// </summary>
    private void RefreshCommands()
    {
        InstallAgentCommand.Refresh();
        RemoveAgentCommand.Refresh();
        SaveCommand.Refresh();
        PurgeNowCommand.Refresh();
    }

    #endregion
}
