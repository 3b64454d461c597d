/*
 * Wires the Windows platform adapters into one engine object and exposes the licence store,
 * activation and agent-claim entry points the screens share. Create assembles the system services,
 * an engine context holding the journal, lock, catalog and write policy, a hardware detector and
 * the benchmark services, then passes the engine callbacks in place of precomputed values. A
 * hardware profile kept in a local variable is shared between the profile reader and the benchmark
 * metadata reader. The version read from assembly metadata feeds the context, the activator and
 * the benchmark metadata alike.
 */
using System.IO;
using System.Reflection;
using EvraFen.ActivationClient;
using EvraFen.Bench;
using EvraFen.Bench.Model;
using EvraFen.Bench.Storage;
using EvraFen.Catalog;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Cleaning;
using EvraFen.Core.Engine;
using EvraFen.Core.Journaling;
using EvraFen.Core.Licensing;
using EvraFen.Core.Model;
using EvraFen.Core.Windows;
using EvraFen.Hardware;

namespace EvraFen.App.Services;

/// <summary>
/// Builds the real <see cref="AppEngine"/> from the app's platform adapters.
/// </summary>
public static partial class AppComposition
{
    /// <summary>
    /// The running version, from the build's own version metadata — written
    /// once in the project, never a string repeated in code to drift out of
    /// step with it.
    /// </summary>
    public static string AppVersion =>
        typeof(AppComposition).Assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?
            .InformationalVersion.Split('+')[0] ?? "0.0.0";

    /// <summary>The local activation record — one store, read by every screen.</summary>
    public static LicenseStore License => LicenseStore.Default;

    /// <summary>The HTTP client that talks to the activation service.</summary>
    public static HttpActivationClient CreateActivationClient() => new();

    /// <summary>
    /// The one activation driver both the Welcome card and Settings use, so
    /// activating or deactivating behaves the same from either place. The
    /// client is passed in, not built here, so there is one that can be
    /// abandoned when a screen leaves.
    /// </summary>
    public static OnlineActivator OnlineActivator(IActivationClient client) =>
        new(client, License, AppVersion);

    /// <summary>
    /// Claims the background agent's single-instance slot on the app's
    /// behalf, or returns null if another app already holds it. Exists so the
    /// presentation layer doesn't reference the engine's Windows adapters
    /// directly.
    /// </summary>
    public static IDisposable? ClaimAgent() => AgentInstance.TryClaim();

    /// <summary>
    /// With a null interaction the context gets no confirmation adapter. Every call builds fresh
    /// adapters and a fresh detector, so the cached profile belongs to one engine only.
    /// </summary>
    public static AppEngine Create(IUserInteraction? interaction = null)
    {
        var paths = GalrozaPaths.Default;
        // Read once here; the same value goes into the context and into every profile build for
        // this engine.
        var os = OsInfoReader.Read();
        // This one user context is shared by the system services, the hardware detector and the
        // cleaner's path resolution.
        var user = new WindowsUserContext();
        var elevation = new WindowsElevation();
        var services = new SystemServices(new WindowsRegistry(), new WindowsPowerManagement(), new WindowsServiceManager(), new WindowsTaskScheduler(), new WindowsSystemParameters(), user)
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
            AgentTask = new WindowsAgentTask(Environment.ProcessPath),
            Processes = new WindowsProcessMonitor(),
            MemoryLists = new WindowsMemoryLists(),
            Timer = new WindowsTimerResolution(),
            Qos = new WindowsQosPolicies(),
            ProcessTable = new WindowsProcessTable()
        };
        // The journal storage, benchmark store and game session store all resolve under the same
        // paths object, and the journal file from it is also given to the engine directly.
        var context = new EngineContext
        {
            Services = services,
            Journal = new Journal(new FileJournalStorage(paths), SystemClock.Instance),
            Lock = new NamedMutexEngineLock(),
            WritePolicy = WritePolicies.ForThisBuild(),
            Elevation = elevation,
            Catalog = TweakCatalog.LoadEmbedded(),
            Os = os,
            AppVersion = AppVersion,
            Confirmation = interaction is null ? null : new DisplayConfirmation(interaction)
        };
        var detector = new HardwareDetector(user, elevation);
        // Captured by both local functions below; it starts null and is overwritten on every
        // profile read, so it holds the most recent profile read through this engine.
        SystemProfile? lastProfile = null;

        // The assignment expression both refreshes the cache and returns the new profile.
        SystemProfile ReadProfile() => lastProfile = ProfileBuilder.Build(os, detector.Detect());

        // Reuses the cached profile and detects hardware only when none has been read yet; the
        // power scheme and the journal's active tweak ids are read afresh on each call.
        BenchMetadata ReadBenchMetadata() => BenchConditions.Collect(AppVersion, lastProfile ?? ReadProfile(),
            BenchConditions.ActiveScheme(services.Power), context.ReadJournal().Item2.ActiveTweakIds);

        // The metadata reader is passed as a delegate, so run conditions are collected when a
        // benchmark runs rather than when the engine is composed.
        var bench = new BenchServices(new BenchRunner(new WindowsBenchProbes(), ReadBenchMetadata, SystemClock.Instance), new BenchStore(paths));

        // Profile reading, data-directory inspection, game detection and disk health are passed as
        // delegates, so the engine decides when each one runs.
        return new AppEngine(context, ReadProfile, () => SecureDataDirectory.Inspect(paths), paths.JournalFile, bench)
        {
            Session = new SessionServices(new GameSessionStore(paths), AgentInstance.IsRunning),
            Games = new GameServices(detector.DetectGames, GameStore.Default),
            DiskHealth = detector.DetectDiskHealth,
            CleanerServices = new CleanerServices(new WindowsCleanerFileSystem(), new WindowsCleanerTools(), () => WindowsCleanerPaths.Resolve(user), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SeldeVia", "Logs"))
        };
    }

    /// <summary>Adapts <see cref="IUserInteraction.ConfirmDisplay"/> to the
    /// engine's UI-free <see cref="IApplyConfirmation"/> contract.</summary>
    private sealed class DisplayConfirmation : IApplyConfirmation
    {
        private readonly IUserInteraction interaction;

        public DisplayConfirmation(IUserInteraction interaction) { this.interaction = interaction; }

        /// <summary>
        /// Forwards the request unchanged and returns the user's answer as the engine's decision.
        /// </summary>
        public bool Confirm(ConfirmationRequest request) => interaction.ConfirmDisplay(request);
    }
}
