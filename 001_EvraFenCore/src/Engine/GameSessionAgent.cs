using System.Globalization;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Journaling;
using EvraFen.Core.Model;

namespace EvraFen.Core.Engine;

/// <summary>
/// The background session agent. Report 15 §10: watch the Hello-verified game list
/// through the process service; when one launches, run the configured pause tweaks as
/// a plan at session trust (§7's second chain — the settings store is not
/// administrator-writable, so Power outranks Standard here); when the last one exits,
/// revert what the session applied and ask the platform to trim the standby list
/// against thresholds it measures itself.
///
/// Decisions are taken only on a background thread. Nothing here captures data or
/// attributes CPU use to process names (§16.9).
/// </summary>
/// <remarks>
/// The agent never blocks the thread the process watcher calls it from — the watcher
/// pushes events on its own thread (a per-process queue, SFD-027) and the agent applies
/// one event at a time, re-entrantly serialized by its own lock. The memory-pressure
/// timer polls on a background thread.
/// </remarks>
public sealed class GameSessionAgent : IDisposable
{
    private readonly EngineContext _context;
    private readonly Func<SystemProfile> _detectProfile;

    // Set once at construction, read only after Start, disposed only under the lock
    // (Stop): the constructor creates no watch, timer or event-source client, and tying
    // both to what may never run is what makes an elevated process that never starts the
    // agent print nothing (SFD-020).
    private readonly bool _useTimer;
    private IDisposable? _watch;
    private Timer? _timer;

    private readonly object _gate = new();
    /// <summary>
    /// Keyed by process id, so two processes of the same game count separately; RunningGames
    /// collapses them by name.
    /// </summary>
    private readonly Dictionary<uint, string> _games = new();
    private readonly List<AgentEvent> _history = new();
    private SystemProfile? _profile;
    private DateTimeOffset? _lastPurge;
    private string? _sessionGame;
    private bool _changed;

    /// <remarks>
    /// <paramref name="useTimer"/> exists for the harness (M4): a deterministic test
    /// drives <see cref="Tick"/> itself rather than waiting on a one-minute timer.
    /// </remarks>
    public GameSessionAgent(EngineContext context, GameSessionSettings settings,
        Func<SystemProfile> detectProfile, bool useTimer = true)
    {
        _context = context;
        Settings = settings;
        _detectProfile = detectProfile;
        _useTimer = useTimer;
    }

    /// <summary>Raised from the watcher thread when there is something to render. The console host redraws on it; nothing else subscribes.</summary>
    public event Action? Changed;

    public GameSessionSettings Settings { get; }
    public AgentStatus Status { get; private set; }

    /// <summary>The games currently open, in the order the system reported their names.</summary>
    public IReadOnlyList<string> RunningGames
    {
        // Several processes of one game would list it once; the comparison ignores case, as the
        // matching does.
        get { lock (_gate) { return [.. _games.Values.Distinct(StringComparer.OrdinalIgnoreCase)]; } }
    }

    public IReadOnlyList<AgentEvent> History { get { lock (_gate) { return [.. _history]; } } }

    /// <summary>A short code for an error, as the history records it.</summary>
    public static string ErrorCode(Exception error) => error switch
    {
        NotElevatedException or UnauthorizedAccessException => "NotElevated",
        WriteNotAllowedException denied => $"WriteDenied:{denied.Decision.Denial}",
        EngineLockedException => "Locked",
        _ => error.Message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                 .FirstOrDefault()?.Trim() ?? error.GetType().Name,
    };

    public void Start()
    {
        lock (_gate) { StartLocked(); }
        Notify();
    }

    /// <summary>
    /// One process event from the watcher. The watcher pushes every event to a
    /// dedicated per-process queue, so this runs on that queue's own thread — never
    /// the WMI watch thread (SFD-027). Re-entrancy cannot arise: both callers take
    /// the same lock, and if this could ever run concurrently a later event would
    /// simply wait its turn behind the earlier one.
    /// </summary>
    public void OnProcessEvent(ProcessEvent processEvent)
    {
        lock (_gate)
        {
            // Events that arrive while Stopped or Unavailable are dropped, so a halted agent never
            // starts a session from a late event.
            if (Status is not (AgentStatus.Idle or AgentStatus.InSession)) { return; }
            if (processEvent.Started)
            {
                Track(processEvent.ProcessId, processEvent.Name, fullName: false);
            }
            else if (_games.Remove(processEvent.ProcessId) && _games.Count == 0 &&
                     Status == AgentStatus.InSession)
            {
                EndSession();
            }
        }
        Notify();
    }

    /// <summary>
    /// The once-a-minute check: are the remembered processes still running? A process
    /// that exited while the watcher was down produces no event, and this is what
    /// notices it (§10.3). Also pays for the memory check that runs during a session.
    /// </summary>
    public void Tick()
    {
        lock (_gate)
        {
            if (Status != AgentStatus.InSession) { return; }
            var running = _context.Services.Processes.Running()
                .Select(p => p.ProcessId).ToHashSet();

            // Only forget what is verifiably gone. A snapshot taken while the machine
            // is busy can come back empty, and dropping every remembered game then
            // would end the session and revert the tweaks under a player still in one
            // — the same guard the watcher's queue has (SFD-027), here for the poll.
            if (running.Count > 0)
            {
                foreach (var id in _games.Keys.Where(id => !running.Contains(id)).ToList())
                {
                    _games.Remove(id);
                }
            }

            // Also covers a session whose tracked processes were all cleared elsewhere; the tweaks
            // are reverted even though no event arrived.
            if (_games.Count == 0) { EndSession(); }
            else { CheckMemory(); }
        }
        Notify();
    }

    public void Stop()
    {
        lock (_gate)
        {
            // Stop is idempotent, and Dispose relies on this.
            if (Status == AgentStatus.Stopped) { return; }
            _watch?.Dispose();
            _watch = null;
            // The session is reverted before the games are cleared, while the session game name is
            // still known for the history entry.
            if (Status == AgentStatus.InSession) { EndSession(); }
            _games.Clear();
            SetStatus(AgentStatus.Stopped);
        }
        Notify();
    }

    public void Dispose() => Stop();

    private void StartLocked()
    {
        if (Status != AgentStatus.Stopped) { return; }
        SetStatus(AgentStatus.Idle);

        // Recover before looking at what is running: a session this process started
        // and then lost (elevation ended, a crash) would otherwise leave the game's
        // applied values in place with no one tracking them.
        RevertSession(AgentEventCode.Recovered, AgentEventCode.RecoveryFailed);
        // Recovery can halt the agent through Halt (Unavailable); a watch must not be opened over
        // a failed recovery.
        if (Status != AgentStatus.Idle) { return; }

        // With an empty game list no watch is opened and no snapshot is taken, so the agent stays
        // Idle and never starts a session.
        if (Settings.Games.Count > 0)
        {
            try
            {
                _watch = _context.Services.Processes.Watch(OnProcessEvent);
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                Add(AgentEventCode.WatchUnavailable, ErrorCode(error));
                SetStatus(AgentStatus.Unavailable);
                return;
            }
        }

        // Recorded even with zero games, so the history shows that the agent started and watched
        // nothing.
        Add(AgentEventCode.Watching, Settings.Games.Count.ToString(CultureInfo.InvariantCulture));

        // Games that are already running count as launching now — the agent started
        // late, and a session that began before it did is still a session.
        var alreadyRunning = Settings.Games.Count > 0
            ? _context.Services.Processes.Running()
            : [];
        foreach (var process in alreadyRunning)
        {
            Track(process.ProcessId, process.Name, fullName: true);
        }
    }

    private void Track(uint processId, string name, bool fullName)
    {
        // The stem is the configured game name, and it is what gets tracked and reported. A null
        // stem means the process is not a listed game.
        var stem = GameSession.MatchGame(name, Settings.Games, out var viaFullName);
        if (stem is null) { return; }

        if (!viaFullName)
        {
            // When the given name is not already the full one, resolve by process and
            // compare what the system reports now. A process behind the caller's
            // privilege has a name that only the fuller query supplies (SFD-042).
            var fullNameNow = fullName
                ? name
                : _context.Services.Processes.Running()
                    .FirstOrDefault(p => p.ProcessId == processId)?.Name;
            if (!string.Equals(fullNameNow, stem, StringComparison.OrdinalIgnoreCase)) { return; }
        }

        _games[processId] = stem;
        // Only the first matching process begins a session; later ones are just added to the map.
        if (Status == AgentStatus.Idle) { BeginSession(stem); }
    }

    private void BeginSession(string game)
    {
        _sessionGame = game;
        // Status is set before PauseTasks so that a Halt inside it can move the status to
        // Unavailable, which the next check detects.
        SetStatus(AgentStatus.InSession);
        Add(AgentEventCode.SessionStarted, game);
        PauseTasks();
        // After a halt no memory check runs and no timer starts.
        if (Status != AgentStatus.InSession) { return; }

        CheckMemory();

        if (_useTimer)
        {
            // Both the due time and the period are one minute; the first Tick comes a minute after
            // the session starts.
            _timer = new Timer(_ => Tick(), null, TickInterval, TickInterval);
        }
    }

    private void EndSession()
    {
        _timer?.Dispose();
        _timer = null;
        RevertSession(AgentEventCode.TasksRestored, AgentEventCode.RestoreFailed);
        Add(AgentEventCode.SessionEnded, _sessionGame ?? string.Empty);
        _sessionGame = null;
        // Guarded because RevertSession may have halted the agent; overwriting Unavailable with
        // Idle would resume watching.
        if (Status == AgentStatus.InSession) { SetStatus(AgentStatus.Idle); }
    }

    private void PauseTasks()
    {
        var pausable = Settings.PauseTweaks
            .Select(_context.Catalog.Find)
            .OfType<TweakDefinition>().Where(GameSession.IsPausable).ToList();
        // An empty list, or ids the catalog does not know, leave the session without touching the
        // journal.
        if (pausable.Count == 0) { return; }

        try
        {
            // The profile is detected once per agent and reused for every later session.
            _profile ??= _detectProfile();
            // One plan refreshed per game — the §7 chain this class exists to prove.
            var (_, state) = _context.ReadJournal();
            var plan = new Planner(_context).Plan(
                pausable,
                _profile,
                state,
                new PlanOptions { Session = true });

            if (!plan.ToApply.Any())
            {
                // Nothing of this list to change — the game still leads.
                return;
            }

            var report = new TransactionRunner(_context).Execute(plan);
            Add(AgentEventCode.TasksPaused,
                report.Tweaks.Count(t => t.Outcome == TweakOutcome.Committed)
                    .ToString(CultureInfo.InvariantCulture));
            if (report.HasFailures)
            {
                Add(AgentEventCode.PauseFailed,
                    string.Join(", ", report.Tweaks.Where(t => t.Outcome != TweakOutcome.Committed)
                        .Select(t => t.TweakId)));
            }
        }
        catch (GalrozaEngineException error)
        {
            Add(AgentEventCode.PauseFailed, ErrorCode(error));
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            Halt(error);
        }
    }

    /// <summary>
    /// Restore everything this process's session applied (§7): the same engine
    /// operation the command line uses, reached from a background thread as the agent
    /// requires (§10.5). Drift is kept on revert — JOURNAL.md: the reverted file always
    /// wins, for an automatic revert exactly as for a manual one.
    /// </summary>
    private void RevertSession(AgentEventCode done, AgentEventCode failed)
    {
        try
        {
            var (_, state) = _context.ReadJournal();
            // Without an active session in the journal nothing is reverted and nothing is
            // recorded. This keeps the recovery at Start silent.
            if (!state.ActiveSession.Any()) { return; }

            var report = new RevertService(_context).Execute(
                new RevertSelection { Session = true },
                DriftPolicy.Keep);
            Add(done, report.Tweaks.Count(t => t.Outcome == TweakOutcome.Reverted)
                .ToString(CultureInfo.InvariantCulture));
            if (report.HasFailures)
            {
                Add(failed, string.Join(", ", report.Tweaks
                    .Where(t => t.Outcome == TweakOutcome.RevertFailed).Select(t => t.TweakId)));
            }
        }
        catch (GalrozaEngineException error)
        {
            Add(failed, ErrorCode(error));
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            Halt(error);
        }
    }

    private void CheckMemory()
    {
        if (!Settings.PurgeStandby) { return; }
        var now = _context.Clock.UtcNow;
        // Rate limit: after a purge, no other purge happens for PurgeIntervalMinutes, whatever the
        // free memory.
        if (_lastPurge is { } last && now - last < TimeSpan.FromMinutes(Settings.PurgeIntervalMinutes))
        {
            return;
        }

        var free = _context.Services.MemoryLists.FreeBytes();
        // A null reading counts as not low. Example: a threshold of 512 MB purges only below
        // 536870912 bytes free.
        if (free is null || free >= (ulong)Settings.PurgeThresholdMb * Megabyte)
        {
            return;
        }

        // The time is stamped before the attempt, so a purge that failed is also not retried until
        // the interval has passed.
        _lastPurge = now;
        try
        {
            // A memory-list purge is system-wide, so it is a write (§16.8) even though
            // nothing in galroza's own data changes.
            _context.EnsureCanWrite(["mem.standby.purge"]);
            _context.Services.MemoryLists.PurgeStandby();
            // Logs the free memory measured before the purge, in whole MB, rounded down.
            Add(AgentEventCode.StandbyPurged, (free.Value / Megabyte).ToString(CultureInfo.InvariantCulture));
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            Add(AgentEventCode.PurgeFailed, ErrorCode(error));
        }
    }

    private void Halt(Exception error)
    {
        _timer?.Dispose();
        _timer = null;
        _watch?.Dispose();
        _watch = null;
        _games.Clear();
        Add(AgentEventCode.Halted, ErrorCode(error));
        SetStatus(AgentStatus.Unavailable);
    }

    private void SetStatus(AgentStatus status)
    {
        if (Status == status) { return; }
        Status = status;
        _changed = true;
    }

    private void Add(AgentEventCode code, params string[] args)
    {
        _history.Add(new AgentEvent(_context.Clock.UtcNow, code, args));
        // The history keeps only the newest 50 events; the oldest is dropped first.
        if (_history.Count > HistoryLimit) { _history.RemoveAt(0); }
        _changed = true;
    }

    private void Notify()
    {
        bool changed;
        lock (_gate) { changed = _changed; _changed = false; }
        // The event is raised outside the lock, so a subscriber that reads RunningGames or History
        // cannot deadlock.
        if (changed) { Changed?.Invoke(); }
    }

    private const ulong Megabyte = 1048576UL;
    public static readonly TimeSpan TickInterval = TimeSpan.FromMinutes(1);
    private const int HistoryLimit = 50;
}
