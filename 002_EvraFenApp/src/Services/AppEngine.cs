/*
 * Fronts the backend for the UI. Each public method either reads through the shared EngineContext
 * or builds a short-lived service around it (planner, transaction runner, revert service, cleaner,
 * display tool) and calls it once. The bench, session, games, cleaner and disk-health subsystems
 * may be null: most queries then fall back to empty or default values, while actions such as
 * saving, cleaning or measuring throw InvalidOperationException. Edition-gated actions read the
 * edition from the Edition delegate at the moment of the call, and the bench and session saves
 * check elevation instead. Of the objects it creates itself, only the Task Manager collector
 * outlives a call.
 */
using System.IO;
using EvraFen.Bench;
using EvraFen.Bench.Model;
using EvraFen.Bench.Network;
using EvraFen.Bench.Storage;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Cleaning;
using EvraFen.Core.Engine;
using EvraFen.Core.Journaling;
using EvraFen.Core.Model;
using EvraFen.Core.Licensing;
using EvraFen.Texts.Reports;


namespace EvraFen.App.Services;

/// <summary>
/// Galroza Bench, as the app owns it: the runner and its store.
/// </summary>
public sealed record BenchServices(BenchRunner Runner, BenchStore Store);

/// <summary>
/// MODULOX: the settings store and whether the agent is running, read as a
/// function each time it is asked.
/// </summary>
public sealed partial record SessionServices(
    GameSessionStore Store, Func<bool> AgentRunning);

/// <summary>
/// The application's view of the assembled backend: the engine context and
/// the optional subsystems around it.
/// </summary>
public sealed class AppEngine
{
    /// <summary>
    /// Invoked on every Load and handed to each agent built by CreateAgent, so each caller gets a
    /// fresh detection rather than a cached profile.
    /// </summary>
    private readonly Func<SystemProfile> detectProfile;
    /// <summary>
    /// Invoked once per Load, and its result feeds only the audit.
    /// </summary>
    private readonly Func<DataDirectoryInspection> inspectDataDirectory;
    /// <summary>
    /// Null means Galroza Bench is not wired: BenchAvailable is false, preflight and target queries
    /// return empty lists, and measuring or saving throws.
    /// </summary>
    private readonly BenchServices? bench;

    /// <summary>
    /// Only the engine context, the two probes and the journal path are set here; the other
    /// subsystems come in through init properties, and the licence service replaces Edition after
    /// construction.
    /// </summary>
    public AppEngine(
        EngineContext context,
        Func<SystemProfile> detectProfile,
        Func<DataDirectoryInspection> inspectDataDirectory,
        string journalFile,
        BenchServices? bench = null)
    {
        this.detectProfile = detectProfile;
        this.inspectDataDirectory = inspectDataDirectory;
        this.bench = bench;
        Context = context;
        // Free until the licence service says otherwise.
        Edition = () => LicenseEdition.Test;
        JournalFile = journalFile;
    }

    /// <summary>
    /// Shared by every service this class creates, so they all see the same clock, catalog, journal
    /// and elevation state.
    /// </summary>
    public EngineContext Context { get; }

    /// <summary>
    /// The edition in force, asked afresh for each decision rather than
    /// captured, so a change of licence is felt at once.
    /// </summary>
    public Func<LicenseEdition> Edition { get; set; }

    /// <summary>
    /// Throws when the current edition does not allow the feature.
    /// </summary>
    private void Require(EditionFeature feature)
    {
        // Edition() is called here on every gated action, so a licence change between two calls
        // changes the outcome of the second.
        if (!EditionPolicy.Allows(Edition(), feature)) throw new EditionLockedException(feature);
    }

    /// <summary>
    /// MODULOX, or null when the subsystem is unavailable.
    /// </summary>
    public SessionServices? Session { get; init; }

    /// <summary>
    /// The game library's detection and persistence, or null when the
    /// subsystem is unavailable.
    /// </summary>
    public GameServices? Games { get; init; }

    /// <summary>The current memory situation, read once, on demand.</summary>
    public MemorySnapshot ReadMemory()
        => AdvancedTools.ReadMemory(Context);

    // ---- Task Manager ----------------------------------------------------
    //
    // Created on first use and kept for the periodic samples.

    private TaskManager? _tasks;

    /// <summary>
    /// Built on first access and then reused, so SampleProcesses and EndProcess work on the same
    /// collector and its earlier samples.
    /// </summary>
    private TaskManager Tasks => _tasks ??= new TaskManager(
        Context.Services.ProcessTable,
        () => Context.Clock.UtcNow,
        Environment.ProcessorCount);

    /// <summary>
    /// One sample of the running processes.
    /// </summary>
    public TaskManagerView SampleProcesses(TaskManagerContext context)
        => Tasks.Refresh(context);

    /// <summary>
    /// One sample of the running programs – two samples <paramref name="gap"/>
    /// apart, taken with a collector of its own.
    /// </summary>
    public TaskManagerView SamplePrograms(TaskManagerContext context, TimeSpan gap)
    {
        // A separate collector leaves the cached one used by SampleProcesses untouched.
        var tasks = new TaskManager(Context.Services.ProcessTable, () => Context.Clock.UtcNow, Environment.ProcessorCount);
        // This first sample is thrown away; only the refresh after the gap is returned.
        tasks.Refresh(context);
        // A zero or negative gap skips the wait, so the two refreshes run back to back. Any
        // positive gap blocks the calling thread for its full length.
        if (gap > TimeSpan.Zero) Thread.Sleep(gap);
        return tasks.Refresh(context);
    }

    /// <summary>
    /// Ends one process group. Gated on its edition feature.
    /// </summary>
    public ProcessEndReport EndProcess(ProcessGroup group, TaskManagerContext context)
    {
        // This is gated on the Cleaning feature, which is a different feature from the Cleaner
        // that gates Clean.
        Require(EditionFeature.ProcessPrepare);
        return Tasks.End(Context, group, context);
    }

    // ---- Disk health ------------------------------------------------------

    /// <summary>
    /// The per-disk health snapshot, on demand, or null when not wired.
    /// </summary>
    public Func<IReadOnlyList<DiskHealth>>? DiskHealth { get; init; }

    /// <summary>
    /// An unwired source gives an empty list, never null, so callers can enumerate the result
    /// directly.
    /// </summary>
    public IReadOnlyList<DiskHealth> ReadDiskHealth()
        => DiskHealth?.Invoke() ?? Array.Empty<DiskHealth>();

    // ---- Advanced tools ---------------------------------------------------

    /// <summary>
    /// Creates a system restore point; <paramref name="detail"/> explains the outcome.
    /// </summary>
    public RestorePointOutcome CreateRestorePoint(out string detail)
        => AdvancedTools.CreateRestorePoint(Context, out detail);

    /// <summary>The most recent restore point.</summary>
    public RestorePointQuery LatestRestorePoint()
        => AdvancedTools.LatestRestorePoint(Context);

    /// <summary>
    /// Flushes the resolver's cache. Gated on CAIRN.
    /// </summary>
    public bool FlushDns()
    {
        // The edition is checked before availability, so a locked edition gets
        // EditionLockedException even when the cleaner tools are missing.
        Require(EditionFeature.Tools);
        var context = Context;
        // The flush borrows the cleaner's tool set, so without CleanerServices there is no DNS
        // flush.
        var tools = CleanerServices?.Tools;
        if (tools is null) throw new InvalidOperationException("The DNS flush is not available.");
        return AdvancedTools.FlushDns(context, tools);
    }

    /// <summary>
    /// The current timer resolution.
    /// </summary>
    public TimerResolution ReadTimer()
        => AdvancedTools.ReadTimer(Context);

    /// <summary>
    /// Requests (or releases) a period and returns what was granted. Setting
    /// a period is gated on CAIRN.
    /// </summary>
    public uint RequestTimer(uint period, bool set)
    {
        // Only setting a period is gated; releasing one (set false) works on any edition, so a
        // period that is held can always be given back.
        if (set) Require(EditionFeature.Tools);
        return AdvancedTools.RequestTimer(Context, period, set);
    }

    /// <summary>
    /// The QoS policy entries.
    /// </summary>
    public IReadOnlyList<QosPolicyEntry> ReadQos()
        => AdvancedTools.ReadQos(Context);

    /// <summary>
    /// The executables named by the journal's current state.
    /// </summary>
    public IReadOnlyList<string> QosExecutables()
        => AdvancedTools.QosExecutables(Context.ReadJournal().State);

    /// <summary>
    /// Each display and its available modes.
    /// </summary>
    public IReadOnlyList<(DisplayModeEntry Display, IReadOnlyList<DisplayModeOption> Modes)>
        ReadDisplays()
    {
        // One display tool serves both the listing and every mode query in this call.
        var tool = new DisplayTool(Context);
        var result = new List<(DisplayModeEntry, IReadOnlyList<DisplayModeOption>)>();
        // The cast to IReadOnlyList makes the tuple element match the declared result type.
        // AddRange runs the LINQ at once, so GetModes is called for each display before this
        // method returns.
        result.AddRange(tool.GetDisplays().Select(d =>
            (d, (IReadOnlyList<DisplayModeOption>)tool.GetModes(d.DeviceName))));
        return result;
    }

    /// <summary>
    /// Changes one display's mode. Gated on CAIRN.
    /// </summary>
    public DisplayChange ChangeDisplay(string deviceName, DisplayModeOption mode)
    {
        // Gated before the tool is built, so a locked edition never reaches the display change.
        Require(EditionFeature.Tools);
        return new DisplayTool(Context).Change(deviceName, mode);
    }

    // ---- Cleaner ---------------------------------------------------------

    /// <summary>
    /// Galroza Cleaner's services, or null when the cleaner is not wired.
    /// </summary>
    public CleanerServices? CleanerServices { get; init; }

    /// <summary>
    /// Measures what the cleaner would remove.
    /// </summary>
    public CleanAnalysis AnalyzeCleaner()
        => new Cleaner(Context, CleanerServices
               ?? throw new InvalidOperationException("GALROZA Cleaner is not available."))
           .Analyze();

    /// <summary>
    /// Runs one sweep. Gated on the cleaner edition feature.
    /// </summary>
    public CleanReport Clean(
        CleanerMode mode, CleanOptions options,
        IProgress<CleanProgress> progress, CancellationToken cancellation)
    {
        // Analysis is ungated and only the sweep needs the Cleaner feature. An unwired cleaner
        // still throws InvalidOperationException, but only after the edition check.
        Require(EditionFeature.Cleaner);
        return new Cleaner(Context, CleanerServices
                   ?? throw new InvalidOperationException("GALROZA Cleaner is not available."))
               .Run(mode, options, progress, cancellation);
    }


    /// <summary>Where the journal is, for display. Does not probe it.</summary>
    public string JournalFile { get; }

    /// <summary>
    /// Reads the current machine state for the UI.
    ///
    /// A journal that fails its integrity check is reported as a problem
    /// rather than thrown, and unreadable bench files are reported as a count.
    /// </summary>
    public MachineState Load()
    {
        // The profile is detected once here and the same value feeds both the audit and the
        // returned state.
        var profile = detectProfile();
        var data = inspectDataDirectory();
        // The audit runs before the revert plan, so an audit exception stops Load before the
        // journal is planned.
        var audit = new AuditService(Context).Run(profile, data);

        RevertPlan? revert = null;
        string? journalProblem = null;
        try
        {
            // The plan covers every journaled change; it is only shown here, not executed.
            revert = new RevertService(Context).Plan(RevertSelection.Everything);
        }
        catch (JournalIntegrityException journalProblemException)
        {
            // Only an integrity failure is converted: revert stays null and the message goes into
            // MachineState. Any other exception from planning still propagates.
            journalProblem = journalProblemException.Message;
        }

        // The as-cast gives both sides of ?? the same tuple type. An unwired bench therefore
        // yields no runs and no unreadable files.
        var benchLoad = bench?.Store.Load()
            ?? (Array.Empty<BenchRun>() as IReadOnlyList<BenchRun>, Array.Empty<string>());
        var (runs, unreadableBench) = benchLoad;

        // Stored choices fall back to GameChoices.Empty when the library is unwired.
        var gameChoices = Games?.Store.Load() ?? GameChoices.Empty;
        // The session settings, from MODULOX's own store.
        var (sessionDefaults, sessionDefaultsFallback) = LoadSession();

        // The timestamp is taken after all the reads above, so it marks when the state was
        // assembled.
        var state = new MachineState(profile, audit, revert, journalProblem, Context.Clock.UtcNow)
        {
            // The detected games first, then the custom entries from the store.
            Games = DetectGames()
                .Concat(gameChoices.Custom.Select(GameStore.ToGame)).ToList(),
            HiddenGames = gameChoices.Hidden,
            Priority = GamePriority.Read(Context.ReadJournal().State),
            BenchRuns = runs,
            // A count, not paths.
            UnreadableBenchFiles = unreadableBench.Count,
            SessionSettings = sessionDefaults,
            SessionIssues = sessionDefaultsFallback,
            AgentRunning = Session?.AgentRunning() ?? false

        };
        // AgentRunning is sampled once, while this state is built, so the value it holds goes
        // stale if the agent starts or stops later.
        return state;
    }

    // ---- Games ------------------------------------------------------------

    private IReadOnlyList<InstalledGame> DetectGames()
    {
        // Detection failures are absorbed here so that one unreadable source cannot make Load
        // fail.
        try
        {
            // An unwired library and a null detection result both give an empty list.
            return Games?.Detect() ?? Array.Empty<InstalledGame>();
        }
        catch (Exception failure) when (
            failure is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // A source that cannot be read yields no games.
            return Array.Empty<InstalledGame>();
        }
    }

    /// <summary>
    /// The choices stored for the game library.
    /// </summary>
    public GameChoices LoadGameChoices() => Games?.Store.Load() ?? GameChoices.Empty;

    /// <summary>
    /// Unlike LoadGameChoices, which falls back to empty choices, saving throws when the library is
    /// unwired, so no choices are silently dropped.
    /// </summary>
    public void SaveGameChoices(GameChoices choices)
        => (Games ?? throw new InvalidOperationException("The game library is not available."))
            .Store.Save(choices);

    // ---- Session (MODULOX) ------------------------------------------------

    /// <summary>
    /// The launch-time settings and the issues found while reading them.
    /// </summary>
    public (GameSessionSettings Settings, IReadOnlyList<SessionSettingsIssue> Issues) LoadSession()
        => Session?.Store.Load(Context.Catalog) ?? (GameSessionSettings.Default, Array.Empty<SessionSettingsIssue>());

    /// <summary>
    /// Checks the settings against the catalog, so the session screen can
    /// name an invalid value before writing.
    /// </summary>
    public IReadOnlyList<SessionSettingsIssue> ValidateSession(GameSessionSettings settings)
        => GameSession.Validate(settings, Context.Catalog);

    /// <summary>
    /// Persists the launch-time settings. Requires elevation.
    /// </summary>
    public void SaveSession(GameSessionSettings settings)
    {
        // Elevation is checked first, so a process without elevation gets NotElevatedException
        // even when MODULOX is unwired.
        if (!Context.Elevation.IsElevated) throw new NotElevatedException();
        (Session ?? throw new InvalidOperationException("MODULOX is not available."))
            .Store.Save(settings, Context.Catalog);
    }

    /// <summary>
    /// One explicit pass on the standby lists.
    /// </summary>
    public (ulong?, ulong?) PurgeStandby()
        => GameSession.PurgeStandby(Context);

    /// <summary>
    /// Builds the session agent the settings describe.
    /// </summary>
    public GameSessionAgent CreateAgent(GameSessionSettings settings)
        => new(Context, settings, detectProfile, true);

    /// <summary>The settings file's path, for display.</summary>
    public string? SessionFile => Session?.Store.File;

    // ---- Tweak engine -----------------------------------------------------

    /// <summary>Plans an application from the catalog and the journal.</summary>
    public BatchPlan Plan(
        IEnumerable<TweakDefinition> tweaks, SystemProfile profile,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> parameters,
        bool requireRestorePoint = false)
        => new Planner(Context).Plan(tweaks, profile,
            Context.ReadJournal().State,
            new PlanOptions { Parameters = parameters, RequireRestorePoint = requireRestorePoint });

    /// <summary>
    /// Parses and resolves a profile into what the batch column would hold.
    /// </summary>
    public ResolvedProfile ImportProfile(string path)
        => ProfileFile.Resolve(ProfileFile.Parse(File.ReadAllText(path)), Context.Catalog);

    /// <summary>
    /// File.WriteAllText replaces any existing file at the path. The catalog version is written
    /// with the entries, and ImportProfile later resolves them against the catalog.
    /// </summary>
    public void ExportProfile(string path, IEnumerable<ProfileEntry> entries)
        => File.WriteAllText(path,
            ProfileFile.Serialize(Context.Catalog.Version, entries));

    /// <summary>
    /// Applies a confirmed plan, after checking that the edition allows
    /// every tweak in it.
    /// </summary>
    public BatchReport Apply(BatchPlan plan, IProgress<TweakReport>? progress = null)
    {
        // Only the tweaks in ToApply are checked. FirstLocked yields the first feature the current
        // edition lacks, or null when every tweak is allowed.
        var required = EditionPolicy.FirstLocked(
            Edition(), plan.ToApply.Select(t => t.Definition));
        // The property pattern unwraps the nullable, so the exception names the feature that
        // blocked the plan, and nothing is executed.
        if (required is { } locked) throw new EditionLockedException(locked);
        // The transaction runner is reached only after the whole plan has passed the gate.
        return new TransactionRunner(Context).Execute(plan, progress);
    }

    /// <summary>
    /// Reverts the selection. Ungated, on purpose: a lapsed licence must not
    /// strand a machine its owner cannot restore.
    /// </summary>
    public RevertReport Revert(
        RevertSelection selection, DriftPolicy policy = DriftPolicy.Keep,
        Func<DriftQuestion, bool>? ask = null, IProgress<TweakReport>? progress = null)
        => new RevertService(Context).Execute(selection, policy, ask, progress);
    /// <summary>Reconciles an interrupted operation.</summary>
    public RecoveryReport Recover() => new RecoveryService(Context).Recover();

    // ---- Galroza Bench --------------------------------------------------------

    /// <summary>
    /// Whether Galroza Bench is wired in this shell.
    /// </summary>
    public bool BenchAvailable => bench is not null;

    /// <summary>What would make a run of this kind meaningless right now.</summary>
    public IReadOnlyList<PreconditionCode> BenchPreflight(
        BenchKind kind, string? target,
        IEnumerable<BenchRun> history)
        => bench?.Runner.Preflight(kind, target, history) ?? Array.Empty<PreconditionCode>();

    /// <summary>
    /// The hosts a ping run could reach. Empty when the bench is unwired.
    /// </summary>
    public IReadOnlyList<PingTarget> NetworkTargets(IEnumerable<string> publicAddresses)
        => bench?.Runner.Probes.NetworkTargets(publicAddresses) ?? Array.Empty<PingTarget>();

    /// <summary>Runs one measurement.</summary>
    public Task<BenchRun> MeasureAsync(
        BenchRequest request, IEnumerable<BenchRun> history,
        CancellationToken cancellation)
        => (bench ?? throw new InvalidOperationException("GALROZA Bench is not available."))
            .Runner.RunAsync(request, history, cancellation);

    /// <summary>
    /// Keeps a finished run. Requires elevation.
    /// </summary>
    public void SaveBench(BenchRun run)
    {
        // Elevation is checked before bench availability, as in SaveSession.
        if (!Context.Elevation.IsElevated) throw new NotElevatedException();
        (bench ?? throw new InvalidOperationException("GALROZA Bench is not available.")).Store.Save(run);
    }

    /// <summary>
    /// Writes the HTML report to <paramref name="path"/>, from the given
    /// machine state: its profile, active tweaks and bench runs.
    /// </summary>
    public void WriteReport(string path, MachineState state)
    {
        // The ordinal set collapses duplicate IDs and matches case-sensitively, so "a" and "A" are
        // different tweaks.
        var activeIds = state.Audit.Active.Select(a => a.TweakId)
            .ToHashSet(StringComparer.Ordinal);
        // Tweaks come from the catalog in catalog order; an audited ID with no catalog entry is
        // dropped from the report.
        var activeTweaks = Context.Catalog.All.Where(t => activeIds.Contains(t.Id));

        // The report carries the time of writing from the context clock, not the time at which the
        // machine state was loaded.
        var input = ReportInputFactory.Create(
            Context.AppVersion,
            Context.Clock.UtcNow,
            state.Profile,
            activeTweaks,
            state.BenchRuns);

        // An existing file at the path is overwritten.
        File.WriteAllText(path, HtmlReport.Build(input));
    }

}
