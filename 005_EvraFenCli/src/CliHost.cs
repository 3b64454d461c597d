using System.Reflection;
using EvraFen.Bench;
using EvraFen.Bench.Model;
using EvraFen.Bench.Storage;
using EvraFen.Catalog;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Journaling;
using EvraFen.Core.Licensing;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;
using EvraFen.Core.Windows;
using EvraFen.Hardware;
using EvraFen.WindowsHost;

namespace EvraFen.Cli;

/// <summary>
/// Every service the CLI talks to, wired once at startup: the engine for the
/// tweaks, the bench runner, and the console confirmation. Handed to the
/// command factories.
/// </summary>
public sealed class CliHost
{
    public required EngineContext Engine { get; init; }

    public required SystemProfile Profile { get; init; }

    public required Func<DataDirectoryInspection> InspectDataDirectory { get; init; }

    /// <summary>`hardware dump` serialises the topology of the last detection, on demand.</summary>
    public Func<string>? HardwareDump { get; init; }

    public BenchRunner? Bench { get; init; }

    public BenchStore? BenchStore { get; init; }

    public GameSessionStore? SessionStore { get; init; }

    public IClock Clock { get; init; } = SystemClock.Instance;

    /// <summary>
    /// Placeholder license used only when a host is built without CreateDefault; CreateDefault
    /// replaces it with the license store.
    /// </summary>
    public Func<LicenseInfo?> License { get; init; } = () => new LicenseInfo("TEST", new DateOnly(2026, 1, 1));

    public Func<string, LicenseCheck> ActivateLicense { get; init; } = _ => new LicenseCheck(LicenseState.Missing, null);

    public Func<bool> AgentRunning { get; init; } = () => false;

    /// <summary>
    /// Ctrl+C for the process.
    /// </summary>
    public CancellationToken Cancellation { get; init; }

    public required TextWriter Out { get; init; }

    public required TextWriter Error { get; init; }

    public required TextReader In { get; init; }

    /// <summary>
    /// Whether a human is at the keyboard: confirmations are asked
    /// only then. Scripts need --yes.
    /// </summary>
    public bool CanPrompt { get; init; }

    /// <summary>
    /// Keeps only the part before '+', so build metadata never reaches output; "0.0.0" when the
    /// attribute is absent.
    /// </summary>
    public static string AppVersion =>
        typeof(CliHost).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "0.0.0";

    public static CliHost CreateDefault(TextWriter output, TextWriter error, TextReader input, bool canPrompt,
        CancellationToken cancellation = default)
    {
        var paths = GalrozaPaths.Default;
        // Off Windows, each Windows-bound object below is taken from the stand-in for the machine
        // (stubs/WindowsHost), which keeps its state in the folder EVRAFEN_WINDOWS_STANDIN names.
        var standIn = OperatingSystem.IsWindows() ? null : new WindowsStandIn(Path.Combine(paths.Root, "WindowsStandIn"));
        var os = standIn?.Os ?? OsInfoReader.Read();

        var user = standIn?.User ?? new WindowsUserContext();
        var elevation = standIn?.Elevation ?? new WindowsElevation();

        var services = standIn?.Services ?? new SystemServices(
            new WindowsRegistry(),
            new WindowsPowerManagement(),
            new WindowsServiceManager(),
            new WindowsTaskScheduler(),
            new WindowsSystemParameters(),
            user
        )
        {
            Displays = new WindowsDisplayManager(),
            NetAdapters = new WindowsNetAdapterSettings(),
            Dns = new WindowsDnsSettings(),
            GuidedChecks = new WindowsGuidedChecks(),
            Search = new WindowsSearchScope(),
            RestorePoints = new WindowsRestorePoints(),
            Devices = new WindowsDeviceManager(),
            MemoryAgent = new WindowsMemoryAgent(),
            Bcd = new WindowsBcdStore(),
            BitLocker = new WindowsBitLocker(),
            Packages = new WindowsPackageManager(),
            AgentTask = new WindowsAgentTask(Path.Combine(AppContext.BaseDirectory, "EvraFen.exe")),
            Processes = new WindowsProcessMonitor(),
            MemoryLists = new WindowsMemoryLists(),
            Timer = new WindowsTimerResolution(),
            Qos = new WindowsQosPolicies()
        };

        var engine = new EngineContext
        {
            Services = services,
            Journal = new Journal(new FileJournalStorage(paths), SystemClock.Instance),
            Lock = new NamedMutexEngineLock(),
            WritePolicy = WritePolicies.ForThisBuild(),
            Elevation = elevation,
            Catalog = TweakCatalog.LoadEmbedded(),
            Os = os,
            AppVersion = AppVersion,
            Confirmation = new ConsoleConfirmation(input, output, canPrompt)
        };

        var detector = new HardwareDetector(user, elevation);
        // Detection runs once here; the profile and the hardware dump both reuse this one result.
        var hardware = standIn?.DetectHardware() ?? detector.Detect();
        var profile = ProfileBuilder.Build(os, hardware);

        // The conditions factory is a lambda, so the power scheme and active tweak ids are read at
        // each bench run, not once at startup.
        var bench = new BenchRunner(standIn?.Probes ?? new WindowsBenchProbes(), () => (standIn?.Conditions ?? BenchConditions.Collect)(AppVersion, profile,
            BenchConditions.ActiveScheme(services.Power), engine.ReadJournal().Item2.ActiveTweakIds), SystemClock.Instance);

        return new CliHost
        {
            Engine = engine,
            Profile = profile,
            Bench = bench,
            BenchStore = new BenchStore(paths),
            SessionStore = new GameSessionStore(paths),
            License = () => LicenseStore.Default.Current(),
            ActivateLicense = key => LicenseStore.Default.Activate(key),
            AgentRunning = AgentInstance.IsRunning,
            Cancellation = cancellation,
            InspectDataDirectory = () => SecureDataDirectory.Inspect(paths),
            HardwareDump = () => EvraFen.Hardware.HardwareDump.ToJson(os, hardware, detector.LastRawTopology),
            Out = output,
            Error = error,
            In = input,
            CanPrompt = canPrompt
        };
    }
}

/// <summary>
/// Asks at the console whether to keep a change, within the request's timeout.
/// Without a terminal, or without a yes in time, the change is not kept.
/// </summary>
internal sealed class ConsoleConfirmation(TextReader input, TextWriter output, bool canPrompt)
    : IApplyConfirmation
{
    private Task<string?>? _pending;

    public bool Confirm(ConfirmationRequest request)
    {
        // Without a terminal no question is asked and the change is refused outright.
        if (!canPrompt)
        {
            output.WriteLine(Text.DisplayNotKept);
            return false;
        }

        // The question is written before the read starts, so the user sees it before the timeout
        // runs.
        output.Write(Text.ConfirmDisplay(request));
        // ReadLine runs on a worker so the wait can time out; on timeout that read is left pending,
        // the change is not kept, and the next confirmation waits on that same read.
        var pending = _pending is { IsCompleted: false } ? _pending : Task.Run(input.ReadLine);
        _pending = pending;
        // Result is read only after Wait returned true, so it never blocks here.
        var approved = pending.Wait(request.Timeout) && CliApp.IsYes(pending.Result);
        if (!approved)
        {
            output.WriteLine();
            output.WriteLine(Text.DisplayNotKept);
        }

        return approved;
    }
}
