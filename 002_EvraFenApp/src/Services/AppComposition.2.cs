/*
 * Builds the production AppEngine by constructing the Windows implementations of every system
 * service, an engine context, hardware detection, bench and cleaner services, and handing them to
 * the engine. It also exposes the version string, the default license store and the agent-instance
 * claim. The local lastProfile is shared by closures: BuildProfile stores every profile it builds
 * there, and bench metadata reuses it or builds one first. A display confirmation is wired only
 * when a user interaction is supplied.
 */
using System.Reflection;
using EvraFen.Bench;
using EvraFen.Bench.Model;
using EvraFen.Bench.Storage;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Cleaning;
using EvraFen.Core.Engine;
using EvraFen.Core.Journaling;
using EvraFen.Core.Licensing;
using EvraFen.Core.Model;
using EvraFen.Core.Windows;
using EvraFen.Hardware;
using EvraFen.Catalog;

namespace EvraFen.App.Services;

/// <summary>
/// Composition root produkcyjnego AppEngine: samo <c>new</c>, żadnej logiki.
/// </summary>
public static class AppComposition
{
    public static string AppVersion
    {
        get
        {
            var info = typeof(AppComposition).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // Keeps only the part before the first '+', so "1.2.3+abc" gives "1.2.3", and a value
            // without '+' is returned whole. If the attribute is absent, the result is "0.0.0".
            return info?.Split('+')[0] ?? "0.0.0";
        }
    }

    public static LicenseStore License => LicenseStore.Default;

    /// <summary>Próba przejęcia instancji agenta.</summary>
    public static IDisposable? ClaimAgent() => AgentInstance.TryClaim();

    public static AppEngine Create(IUserInteraction? interaction)
    {
        var paths = GalrozaPaths.Default;
        var os = OsInfoReader.Read();
        // The same user context instance goes to the system services, the hardware detector and
        // the cleaner path resolver.
        var user = new WindowsUserContext();
        var elevation = new WindowsElevation();
        var services = new SystemServices(
            registry: new WindowsRegistry(),
            power: new WindowsPowerManagement(),
            services: new WindowsServiceManager(),
            tasks: new WindowsTaskScheduler(),
            parameters: new WindowsSystemParameters(),
            user: user)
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
        };

        // Null until the first BuildProfile call; afterwards it holds the most recently built
        // profile.
        SystemProfile? lastProfile = null;
        // Confirmation stays null when no interaction is given, so the context then has no
        // confirmation object for display changes.
        var context = new EngineContext
        {
            Services = services,
            Journal = new Journal(new FileJournalStorage(paths), SystemClock.Instance),
            Lock = new NamedMutexEngineLock(),
            WritePolicy = WritePolicies.ForThisBuild(),
            Elevation = elevation,
            Catalog = EvraFen.Catalog.TweakCatalog.LoadEmbedded(),
            Os = os,
            AppVersion = AppVersion,
            Confirmation = interaction == null ? null : new DisplayConfirmation(interaction),
        };

        var detector = new HardwareDetector(user, elevation);

        // Each call runs hardware detection again and overwrites lastProfile with the new result.
        SystemProfile BuildProfile() => lastProfile = ProfileBuilder.Build(os, detector.Detect());

        // Evaluated per benchmark run: uses the cached profile (building one if none exists yet),
        // the currently active power scheme, and the active tweak IDs from the second item of
        // ReadJournal, read at that moment.
        BenchMetadata BuildBenchMetadata() => Bench.Model.BenchConditions.Collect(
            AppVersion,
            lastProfile ?? BuildProfile(), Bench.Model.BenchConditions.ActiveScheme(services.Power),
            context.ReadJournal().Item2.ActiveTweakIds);
        var bench = new BenchServices(
            new EvraFen.Bench.BenchRunner(new WindowsBenchProbes(), BuildBenchMetadata, SystemClock.Instance),
            new BenchStore(paths));

        // The profile builder and the data-directory inspection are passed as delegates, so they
        // run only when the engine calls them. Cleaner logs go to a fixed folder under
        // CommonApplicationData.
        return new AppEngine(
            context,
            BuildProfile,
            () => SecureDataDirectory.Inspect(paths),
            paths.JournalFile,
            bench)
        {
            Session = new SessionServices(
                new GameSessionStore(paths),
                AgentInstance.IsRunning),
            Games = new GameServices(
                detector.DetectGames,
                GameStore.Default),
            CleanerServices = new EvraFen.Core.Cleaning.CleanerServices(
                new WindowsCleanerFileSystem(),
                new WindowsCleanerTools(),
                () => WindowsCleanerPaths.Resolve(user),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "SeldeVia",
                    "Logs")),
        };
    }

    /// <summary>Potwierdzenie zmian wyświetlania przez interakcję z użytkownikiem.</summary>
    private sealed class DisplayConfirmation(IUserInteraction interaction) : IApplyConfirmation
    {
        /// <summary>
        /// Forwards the request to the interaction's display confirmation and returns its answer
        /// unchanged.
        /// </summary>
        public bool Confirm(ConfirmationRequest request) => interaction.ConfirmDisplay(request);
    }
}
