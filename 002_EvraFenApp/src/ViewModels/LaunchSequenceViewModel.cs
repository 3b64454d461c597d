using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Threading;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;

namespace EvraFen.App.ViewModels;

/// <summary>
/// The launch sequence: which tweaks are active, which background tasks
/// stepped aside, artwork, and how long the game session has been running.
///
/// The steps unveil one after another, and the session clock starts when the
/// last one lands — not when the process spawns, so the ceremony and the
/// timer agree.
/// </summary>
public sealed class LaunchSequenceViewModel : ObservableObject
{
    /// <summary>How long the session clock waits after the last step before it starts.</summary>
    private const int TimerDelayMs = 400;
    private const int StepIntervalMs = 650;
    /// <summary>
    /// One megabyte here is 1,048,576 bytes.
    /// </summary>
    private const ulong BytesPerMb = 1024 * 1024;

    private readonly DispatcherTimer _timer;
    private DateTimeOffset _started;

    public LaunchSequenceViewModel(LaunchSequenceData data)
    {
        Data = data;
        Initials = BuildInitials(data.GameName);

        var steps = new List<LaunchStepViewModel>
        {
            new(UiText.Get("Launch.Detected"), data.ProcessName ?? UiText.Get("Launch.ProcessUnknown")),
            new(UiText.Get("Launch.PermanentTweaks"), UiText.Format("Launch.CountActive", data.ActiveTweaks)),
        };

        // An active agent with zero paused tasks adds no step at all. The agent-off step appears
        // only when the agent is not running.
        if (data.AgentActive && data.PausedTasks > 0)
            steps.Add(new(UiText.Get("Launch.PausedTasks"), UiText.Format("Launch.CountPaused", data.PausedTasks)));
        else if (!data.AgentActive)
            steps.Add(new(UiText.Get("Launch.AgentOff"), UiText.Get("Launch.AgentOffValue")));

        // Integer division truncates to whole megabytes. For example, 1,572,864,000 bytes shows as
        // 1500. A null value leaves this step out.
        if (data.FreeMemoryBytes is { } free)
            steps.Add(new(UiText.Get("Launch.StandbyMemory"), UiText.Format("Launch.FreeMb", free / BytesPerMb)));

        // CPU priority is always the last step.
        steps.Add(new(UiText.Get("Launch.CpuPriority"), data.GamePriorityLabel));
        Steps = steps;

        _timer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromSeconds(1) };
        // The session clock is created stopped. Only the delayed start in StartSessionAfterDelay
        // starts it.
        _timer.Tick += (_, _) => Tick();
    }

    /// <summary>The snapshot the sequence was built from.</summary>
    public LaunchSequenceData Data { get; }

    public IReadOnlyList<LaunchStepViewModel> Steps { get; }

    /// <summary>
    /// Two letters standing in for the artwork when there is none.
    /// </summary>
    public string Initials { get; }

    public string? ArtworkPath => Data.ImagePath ?? Data.IconPath;
    public bool HasArtwork => !string.IsNullOrEmpty(ArtworkPath);
    public string Title => Data.GameName;

    public string Subtitle => UiText.Get("Launch.Subtitle");

    private double _progress;
    public double Progress { get => _progress; private set => Set(ref _progress, value); }

    private bool _sessionActive;
    public bool SessionActive { get => _sessionActive; private set => Set(ref _sessionActive, value); }

    private string _elapsed = "00:00";
    public string Elapsed { get => _elapsed; private set => Set(ref _elapsed, value); }

    // --------------------------------------------------------------- timers

    private DispatcherTimer? _reveal;
    private DispatcherTimer? _startDelay;
    private int _nextStep;

    /// <summary>When the sequence starts, before the first step is revealed.</summary>
    public event System.Action? Started;

    /// <summary>
    /// When the sequence finishes, after the last step has been revealed.
    /// </summary>
    public event System.Action? Completed;

    /// <summary>The session clock, once every second.</summary>
    public event System.Action? SecondElapsed;

    /// <summary>
    /// The steps appear one after another. Painting them all on one frame,
    /// with a big bar jumping twice, read as broken.
    /// </summary>
    public void Play()
    {
        // Stopping first means a replay never leaves an earlier reveal timer or session clock
        // ticking. Everything shown is then reset to its initial state.
        Stop();
        _nextStep = 0;
        foreach (var step in Steps) step.IsDone = false;
        Progress = 0;
        SessionActive = false;
        Elapsed = "00:00";

        // Before the first step.
        Started?.Invoke();

        _reveal = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(StepIntervalMs) };
        _reveal.Tick += (_, _) => Reveal();
        // The timer is built with the regular interval, but the first tick comes after 350 ms;
        // Reveal puts the regular interval back after each step.
        _reveal.Interval = TimeSpan.FromMilliseconds(350);
        _reveal.Start();
    }

    public void Stop()
    {
        _reveal?.Stop();
        _reveal = null;
        _startDelay?.Stop();
        _startDelay = null;
        _timer.Stop();
    }

    private void Reveal()
    {
        // Completion comes one tick after the last step is revealed. With five steps, steps land
        // at 350, 1000, 1650, 2300 and 2950 ms, Completed fires at 3600 ms and the clock starts at
        // 4000 ms.
        if (_nextStep >= Steps.Count)
        {
            _reveal?.Stop();
            _reveal = null;
            Completed?.Invoke();
            StartSessionAfterDelay();
            return;
        }

        Steps[_nextStep].IsDone = true;
        _nextStep++;
        // Progress runs from 0 to 1 as steps land. For example, three of five steps gives 0.6.
        Progress = (double)_nextStep / Steps.Count;

        // The first step comes quickly; the rest follow at the regular pace.
        if (_reveal is not null)
            _reveal.Interval = TimeSpan.FromMilliseconds(StepIntervalMs);
    }

    /// <summary>
    /// The session clock starts when the sequence finishes, not when the
    /// process spawns.
    /// </summary>
    private void StartSessionAfterDelay()
    {
        var start = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(TimerDelayMs) };
        _startDelay = start;
        start.Tick += (_, _) =>
        {
            start.Stop();
            // Elapsed counts from this moment. The immediate Tick shows 00:00 and raises
            // SecondElapsed once before the first full second.
            _started = DateTimeOffset.UtcNow;
            SessionActive = true;
            Tick();
            _timer.Start();
        };
        start.Start();
    }

    private void Tick()
    {
        // Seconds are truncated, and minutes are not wrapped into hours. For example, 3725 s shows
        // as "62:05".
        var s = (int)(DateTimeOffset.UtcNow - _started).TotalSeconds;
        Elapsed = $"{s / 60:00}:{s % 60:00}";
        SecondElapsed?.Invoke();
    }

    // ---------------------------------------------------------------- setup

    private static string BuildInitials(string name)
    {
        // Words are split on spaces and punctuation, and words not starting with a letter or digit
        // are skipped. For example, "Half-Life 2" gives "HL", and a name with no usable word gives
        // "??".
        var chars = name.Split([' ', '-', ':', '.', '_'], StringSplitOptions.RemoveEmptyEntries)
            .Where(w => char.IsLetterOrDigit(w[0]))
            .Take(2)
            .Select(w => char.ToUpper(w[0], CultureInfo.CurrentCulture))
            .ToArray();
        return chars.Length == 0 ? "??" : new string(chars);
    }

    /// <summary>
    /// Gathers what the sequence shows: how many permanent tweaks are active,
    /// how many background tasks the session pauses, how much memory is free,
    /// and which priority applies to the game.
    /// </summary>
    public static LaunchSequenceData BuildData(
        string gameName, string? processName, string? imagePath, string? iconPath,
        AuditReport audit,
        GameSessionSettings session,
        bool agentRunning,
        GamePriority priority,
        MemorySnapshot? memory)
    {
        // The game's priority label applies only when the process name matches one of the priority
        // executables, ignoring case. A null process name always gets the normal label.
        var priorityLabel = processName is not null && priority.Executables.Any(e => string.Equals(e, processName, StringComparison.OrdinalIgnoreCase))
            ? UiText.Get("Library.Priority." + priority.Priority)
            : UiText.Get("Launch.PriorityNormal");

        return new LaunchSequenceData(
            gameName, processName, imagePath, iconPath,
            ActiveTweaks: audit.Active.Count,
            PausedTasks: session.PauseTweaks.Count,
            FreeMemoryBytes: memory?.FreeBytes,
            GamePriorityLabel: priorityLabel,
            AgentActive: agentRunning);
    }
}

/// <summary>
/// One CPU scheduling option for the library.
/// </summary>
public sealed class PriorityOptionViewModel : ObservableObject
{
    private bool _isSelected;

    public PriorityOptionViewModel(string key, string label, string? tip, RelayCommand command)
    {
        Key = key;
        Label = label;
        Tip = tip;
        Command = command;
    }

    public string Key { get; }
    public string Label { get; }
    public string? Tip { get; }
    /// <summary>
    /// The Realtime option's command can never execute, so that option always reports itself as
    /// disabled.
    /// </summary>
    public bool IsEnabled => Command.CanExecute(null);
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
    public RelayCommand Command { get; }
}

/// <summary>
/// One game of the library, ready to be shown.
///
/// What the card shows is computed here: the chips being lit, the menu
/// being offered, the play button being enabled.
/// </summary>
public sealed class GameCardViewModel : ObservableObject
{
    public const string Normal = "Normal";
    public const string Realtime = "Realtime";

    private readonly GameSelections _selections;
    private string? _selectedExecutable;
    private bool _priorityMenuOpen;

    public GameCardViewModel(
        InstalledGame game,
        GameSelections selections,
        GamePriority priority,
        IReadOnlyCollection<string> sessionGames,
        bool hidden,
        IUserInteraction ui,
        Action<GameCardViewModel, bool> setHidden)
    {
        Game = game;
        _selections = selections;
        IsHidden = hidden;
        Executables = game.Executables;
        // Takes the first of the game's executables, in the game's own order, that the persisted
        // lists still name.
        PriorityExecutable = Executables.FirstOrDefault(e => Has(priority.Executables, e));
        SessionExecutable = Executables.FirstOrDefault(e => Has(sessionGames, e));

        // Precedence is the current priority choice, then the current session choice, then the
        // persisted priority, then the persisted session, then the first executable. It is null
        // only when the game has no executables.
        _selectedExecutable = selections.FirstIn(SelectionKind.Priority, Executables)
            ?? selections.FirstIn(SelectionKind.Modulox, Executables)
            ?? PriorityExecutable
            ?? SessionExecutable
            ?? Executables.FirstOrDefault();

        // Evaluated once at construction, so the play command's availability never changes for
        // this card.
        CanPlay = SafeUri.TryValidateLaunch(game.Launch, out _);

        // Falls back to the first executable when none is selected. That fallback is null for a
        // game without executables.
        PlayCommand = new RelayCommand(() => ui.LaunchGame(game.Name, game.Launch, _selectedExecutable ?? Executables.FirstOrDefault(), game.ImagePath, game.IconPath), () => CanPlay);
        HideCommand = new RelayCommand(() => setHidden(this, true));
        ShowCommand = new RelayCommand(() => setHidden(this, false));
        // Each click toggles the menu open or closed. The menu is unavailable when the game has no
        // executable.
        OpenPriorityMenuCommand = new RelayCommand(() => PriorityMenuOpen = !PriorityMenuOpen, () => HasExecutable);

        // Normal has no scheduling class of its own: choosing it clears the
        // game's priority.
        PriorityLevels =
        [
            new PriorityOptionViewModel(Normal, UiText.Get("Library.Level.Normal"), null,
                new RelayCommand(() => ChooseLevel(Normal))),
            new PriorityOptionViewModel("High", UiText.Get("Library.Level.High"), null,
                new RelayCommand(() => ChooseLevel("High"))),
            // Present and off. A mode that moves another process's clock ahead
            // of the work that keeps the machine answering has to be demanded
            // per game, per session — never reachable by accident.
            new PriorityOptionViewModel(Realtime, UiText.Get("Library.Level.Realtime"), UiText.Get("Library.Level.RealtimeTip"),
                new RelayCommand(() => { }, () => false)),
        ];
        SyncLevels();
    }

    public InstalledGame Game { get; }
    public string Id => Game.Id;
    public string Name => Game.Name;
    public string LauncherLabel => UiText.Get($"Library.Launcher.{Game.Launcher}");
    public string? ImagePath => Game.ImagePath;
    public string? IconPath => Game.IconPath;
    public bool HasImage => Game.ImagePath is not null;

    /// <summary>
    /// The first letters of the game's first two words, for the card face.
    /// </summary>
    public string Initials
    {
        get
        {
            // Uses the same rule as the launch sequence, but returns an empty string instead of
            // "??" when no word qualifies.
            return string.Concat(Game.Name.Split([' ', '-', ':', '.', '_'], System.StringSplitOptions.RemoveEmptyEntries)
                .Where(w => char.IsLetterOrDigit(w[0]))
                .Take(2)
                .Select(w => char.ToUpper(w[0], System.Globalization.CultureInfo.CurrentCulture)));
        }
    }
    public IReadOnlyList<string> Executables { get; }

    public bool HasExecutable => Executables.Count > 0;

    /// <summary>Whether there is more than one executable to choose from.</summary>
    public bool HasChoice => Executables.Count > 1;

    /// <summary>The executable the persisted priority class still applies to, if any.</summary>
    public string? PriorityExecutable { get; }

    /// <summary>The executable the persisted session plan still applies to, if any.</summary>
    public string? SessionExecutable { get; }

    /// <summary>
    /// Games the machine is already prepared for. Shown so that a session —
    /// or a priority — survives closing the dialog.
    /// </summary>
    public bool WasPriority => PriorityExecutable is not null;
    public bool WasInSession => SessionExecutable is not null;

    // ---------------------------------------------------------------- session

    public string? SelectedExecutable
    {
        get => _selectedExecutable;
        set
        {
            var previous = _selectedExecutable;
            // Selections move only when the value actually changed and both the old and new values
            // exist. Choosing from nothing moves nothing.
            if (Set(ref _selectedExecutable, value) && previous is not null && value is not null)
                _selections.Move(previous, value);
        }
    }

    public bool IsPriority
    {
        // Read from the shared selections rather than a field, so changes made elsewhere show only
        // after Sync raises it.
        get => WantedPriority is not null;
        set => Toggle(SelectionKind.Priority, value);
    }

    public bool IsInSession
    {
        get => WantedSession is not null;
        set => Toggle(SelectionKind.Modulox, value);
    }

    public bool PriorityMenuOpen
    {
        get => _priorityMenuOpen;
        set => Set(ref _priorityMenuOpen, value);
    }

    public IReadOnlyList<PriorityOptionViewModel> PriorityLevels { get; }

    public string PriorityChip => IsPriority
        ? UiText.Format("Library.PriorityChip", UiText.Get("Library.Level." + _selections.PriorityLevel))
        : UiText.Get("Library.TogglePriority");

    public bool IsHidden { get; }
    public bool CanPlay { get; }

    /// <summary>The executables currently chosen for a priority and for the session plan, if any.</summary>
    public string? WantedPriority => _selections.FirstIn(SelectionKind.Priority, Executables);
    public string? WantedSession => _selections.FirstIn(SelectionKind.Modulox, Executables);

    /// <summary>
    /// Compared ignoring case. Null against null counts as no change.
    /// </summary>
    public bool PriorityChanges => !string.Equals(WantedPriority, PriorityExecutable, StringComparison.OrdinalIgnoreCase);
    public bool SessionChanges => !string.Equals(WantedSession, SessionExecutable, StringComparison.OrdinalIgnoreCase);
    public bool HasChanges => PriorityChanges || SessionChanges;

    public RelayCommand PlayCommand { get; }
    public RelayCommand HideCommand { get; }
    public RelayCommand ShowCommand { get; }
    public RelayCommand OpenPriorityMenuCommand { get; }

    /// <summary>Pulls every dependent value after the library commits or reloads.</summary>
    public void Sync()
    {
        var wanted = WantedPriority ?? WantedSession;
        // A priority choice wins over a session choice. The field is written directly so that no
        // selection is moved.
        if (wanted is not null && !string.Equals(wanted, _selectedExecutable, StringComparison.OrdinalIgnoreCase))
        {
            _selectedExecutable = wanted;
            Raise(nameof(SelectedExecutable));
        }
        Raise(nameof(IsPriority));
        Raise(nameof(IsInSession));
        Raise(nameof(PriorityChip));
        Raise(nameof(HasChanges));
        SyncLevels();
    }

    private void Toggle(SelectionKind kind, bool on)
    {
        // Turning a kind off removes every executable of this game from that kind, not just the
        // selected one.
        if (!on)
        {
            _selections.Remove(kind, Executables);
            return;
        }

        // Turning a kind on with no selected executable leaves the selections untouched.
        if (SelectedExecutable is { } chosen)
        {
            if (kind == SelectionKind.Priority)
                _selections.SetPriority(chosen, true);
            else
                _selections.SetModulox(chosen, true);
        }
    }

    private void ChooseLevel(string level)
    {
        PriorityMenuOpen = false;
        // Normal is never stored as a level; it only clears the priority.
        if (level == Normal)
        {
            IsPriority = false;
            return;
        }

        // The level is stored even when no executable is selected, in which case the toggle that
        // follows adds nothing.
        _selections.SetLevel(level);
        IsPriority = true;
    }

    private void SyncLevels()
    {
        // Normal marks a game that has no scheduling class of its own.
        var current = IsPriority ? _selections.PriorityLevel : Normal;
        foreach (var level in PriorityLevels)
            level.IsSelected = level.Key == current;
    }

    internal static bool Has(IEnumerable<string> list, string exe)
        => list.Contains(exe, StringComparer.OrdinalIgnoreCase);

}
