// Stand-in for the Windows machine itself, so the command-line program runs off Windows: the
// objects CliHost.CreateDefault would create against Windows (the six required system ports and
// those a command needs, elevation, OS version, hardware detection, bench probes and conditions).
using System.Diagnostics;
using EvraFen.Bench;
using EvraFen.Bench.Model;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;

namespace EvraFen.WindowsHost;

/// <summary>
/// One machine over one state folder (<see cref="StandInFolder.Setting"/>, else
/// <paramref name="defaultFolder"/>): what a run writes there, the next run reads.
/// </summary>
public sealed class WindowsStandIn
{
    public WindowsStandIn(string defaultFolder)
    {
        Folder = StandInFolder.FromSetting(defaultFolder);
        var registry = new StandInRegistry(Folder);
        var serviceManager = new StandInServiceManager(Folder);
        User = new StandInUserContext(Folder);
        Services = new SystemServices(registry, new StandInPowerManagement(Folder), serviceManager,
            new StandInTaskScheduler(Folder), new StandInSystemParameters(Folder), User)
        {
            Packages = new StandInPackageManager(Folder),
            AgentTask = new StandInAgentTask(Folder, Path.Combine(AppContext.BaseDirectory, "EvraFen.exe")),
            MemoryLists = new StandInMemoryLists(),
        };
        Os = StandInOsInfo.Read(registry);
        Probes = new StandInBenchProbes(Folder, serviceManager);
    }

    public StandInFolder Folder { get; }

    public OsInfo Os { get; }

    public IUserContext User { get; }

    public IElevation Elevation { get; } = new StandInElevation();

    public SystemServices Services { get; }

    public IBenchProbes Probes { get; }

    /// <summary>The run conditions BenchConditions.Collect reads on Windows, from this machine.</summary>
    public Func<string, SystemProfile, Guid?, IEnumerable<string>, BenchMetadata> Conditions =>
        (appVersion, profile, scheme, tweaks) => BenchConditions.Create(appVersion, profile, scheme, tweaks,
            TimeSpan.FromMilliseconds(Environment.TickCount64), OnAcPower(), Process.GetProcesses().Length);

    public HardwareSnapshot DetectHardware() => StandInHardware.Detect(Folder);

    /// <summary>From the mains supply this machine reports; null when it reports none.</summary>
    private static bool? OnAcPower()
    {
        const string supplies = "/sys/class/power_supply";
        if (!Directory.Exists(supplies))
            return null;
        foreach (var supply in Directory.EnumerateDirectories(supplies))
        {
            var type = Path.Combine(supply, "type");
            var online = Path.Combine(supply, "online");
            if (File.Exists(type) && File.ReadAllText(type).Trim() == "Mains" && File.Exists(online))
                return File.ReadAllText(online).Trim() == "1";
        }

        return null;
    }
}
