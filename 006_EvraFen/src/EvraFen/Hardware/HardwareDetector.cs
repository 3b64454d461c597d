/*
 * One hardware scan. Every detector runs through PlatformDetector.Safe, so a failing one costs only
 * its own section and leaves a DetectionIssue behind; the issues gathered by all of them end up in
 * the snapshot. Storage runs before the game libraries because it hands back the disk kind of any
 * path, and the libraries run before BypassIO because BypassIO is probed on their volumes.
 */
using EvraFen.Core.Abstractions;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;
using EvraFen.Hardware.Detection;
using Microsoft.Win32;
using Windows.Win32;
using Windows.Win32.System.SystemInformation;

namespace EvraFen.Hardware;

/// <summary>
/// Runs the detectors and bundles their results into a <see cref="HardwareSnapshot"/>. The
/// interactive user's hive is where the per-user game sources are read, even from an elevated
/// process running under another account.
/// </summary>
public sealed class HardwareDetector(IUserContext user, IElevation elevation)
{
    /// <summary>
    /// The raw GetLogicalProcessorInformationEx(RelationAll) buffer of the last scan, for the
    /// hardware dump; null before the first scan or when the read failed.
    /// </summary>
    public byte[]? LastRawTopology { get; private set; }

    public HardwareSnapshot Detect()
    {
        var issues = new List<DetectionIssue>();
        int build = Environment.OSVersion.Version.Build;
        var platform = PlatformDetector.Detect(issues);

        Func<string, DiskMediaKind> mediaOfPath = _ => DiskMediaKind.Unknown;
        var storage = PlatformDetector.Safe(issues, "storage", () => StorageDetector.Detect(issues, out mediaOfPath));
        var libraries = PlatformDetector.Safe(issues, "games", () => GameLibraries.Detect(Sources(), mediaOfPath)) ?? [];

        return new HardwareSnapshot
        {
            Platform = platform,
            Cpu = PlatformDetector.Safe(issues, "cpu", ReadCpu),
            Gpus = PlatformDetector.Safe(issues, "gpus", () => GpuDetector.Detect(issues)) ?? [],
            Displays = PlatformDetector.Safe(issues, "displays", DisplayDetector.Detect) ?? [],
            Memory = PlatformDetector.Safe(issues, "memory", () => MemoryDetector.Detect(issues)),
            Storage = storage,
            NetAdapters = PlatformDetector.Safe(issues, "network", NetworkDetector.Detect) ?? [],
            GameLibraries = libraries,
            RebootPending = PlatformDetector.Safe(issues, "rebootPending", ReadRebootPending),
            HwSchModeRegistry = PlatformDetector.Safe(issues, "hwSchMode", ReadHwSchMode),
            Drivers = PlatformDetector.Safe(issues, "drivers", () => DriverDetector.Detect(issues)) ?? [],
            Bios = PlatformDetector.Safe(issues, "bios", IntelectReads.ReadBios),
            BypassIo = PlatformDetector.Safe(issues, "bypassIo",
                () => IntelectReads.ReadBypassIo(build, libraries.Select(l => l.Path))) ?? [],
            PowerStatus = PlatformDetector.Safe(issues, "powerStatus", IntelectReads.ReadPowerStatus),
            // The optional-feature list is queried only from an elevated process; otherwise Recall
            // stays not probed (null), as the snapshot allows.
            RecallInstalled = elevation.IsElevated
                ? PlatformDetector.Safe(issues, "recall", () => IntelectReads.ReadRecallInstalled(build))
                : null,
            Issues = issues,
        };
    }

    /// <summary>The installed games of every launcher source.</summary>
    public IReadOnlyList<InstalledGame> DetectGames() => GameLibraries.Games(Sources());

    /// <summary>Physical disks and their health counters.</summary>
    public IReadOnlyList<DiskHealth> DetectDiskHealth() => DiskHealthDetector.Detect();

    private GameSources Sources()
    {
        // Steam records its folder per user; the machine-wide install path is the fallback.
        var steam = (user.InteractiveUserSid is { } sid
                        ? ReadValue(RegistryHive.Users, RegistryView.Registry64, $@"{sid}\Software\Valve\Steam", "SteamPath") as string
                        : null)
                    ?? ReadValue(RegistryHive.LocalMachine, RegistryView.Registry32, @"SOFTWARE\Valve\Steam", "InstallPath") as string;
        return new GameSources(steam, Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), GogEntries, UbisoftEntries);
    }

    /// <summary>GOG installs register an uninstall entry published by GOG.com.</summary>
    private static IReadOnlyList<(string Key, string? DisplayName, string? InstallLocation, string? UninstallString)> GogEntries()
    {
        var entries = new List<(string, string?, string?, string?)>();
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        using var uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
        foreach (var name in uninstall?.GetSubKeyNames() ?? [])
        {
            using var entry = uninstall!.OpenSubKey(name);
            if (entry?.GetValue("Publisher") is string publisher && publisher.Contains("GOG", StringComparison.OrdinalIgnoreCase))
            {
                entries.Add((name, entry.GetValue("DisplayName") as string, entry.GetValue("InstallLocation") as string,
                    entry.GetValue("UninstallString") as string));
            }
        }
        return entries;
    }

    private static IReadOnlyList<(string Key, string? InstallDir)> UbisoftEntries()
    {
        var entries = new List<(string, string?)>();
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        using var installs = root.OpenSubKey(@"SOFTWARE\Ubisoft\Launcher\Installs");
        foreach (var name in installs?.GetSubKeyNames() ?? [])
        {
            using var entry = installs!.OpenSubKey(name);
            entries.Add((name, entry?.GetValue("InstallDir") as string));
        }
        return entries;
    }

    /// <summary>
    /// Vendor and brand from the first processor's registry description, topology from
    /// GetLogicalProcessorInformationEx, and the class the catalog conditions use.
    /// </summary>
    private CpuInfo ReadCpu()
    {
        var raw = ReadTopology();
        LastRawTopology = raw;
        var topology = ProcessorTopologyParser.Parse(raw);
        const string processor = @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";
        var vendor = ReadValue(RegistryHive.LocalMachine, RegistryView.Registry64, processor, "VendorIdentifier") as string ?? string.Empty;
        return new CpuInfo
        {
            Vendor = vendor,
            Brand = (ReadValue(RegistryHive.LocalMachine, RegistryView.Registry64, processor, "ProcessorNameString") as string)?.Trim()
                    ?? string.Empty,
            LogicalProcessors = topology.LogicalProcessors,
            PhysicalCores = topology.PhysicalCores,
            EfficiencyClasses = topology.EfficiencyClasses,
            L3Caches = topology.L3Caches,
            Class = CpuClassifier.Classify(vendor, topology.L3Caches, topology.EfficiencyClasses),
        };
    }

    private static unsafe byte[] ReadTopology()
    {
        uint length = 0;
        // The first call only learns the size and fails with ERROR_INSUFFICIENT_BUFFER.
        PInvoke.GetLogicalProcessorInformationEx(LOGICAL_PROCESSOR_RELATIONSHIP.RelationAll, null, &length);
        var buffer = new byte[length];
        fixed (byte* bytes = buffer)
        {
            if (!PInvoke.GetLogicalProcessorInformationEx(LOGICAL_PROCESSOR_RELATIONSHIP.RelationAll,
                    (SYSTEM_LOGICAL_PROCESSOR_INFORMATION_EX*)bytes, &length))
                throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastPInvokeError());
        }
        return buffer;
    }

    /// <summary>A servicing stack or Windows Update reboot request, or file renames queued for the next boot.</summary>
    private static bool? ReadRebootPending()
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var servicing = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
        using var update = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
        using var session = root.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager");
        return servicing is not null || update is not null || session?.GetValue("PendingFileRenameOperations") is not null;
    }

    private static int? ReadHwSchMode() =>
        ReadValue(RegistryHive.LocalMachine, RegistryView.Registry64, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode") as int?;

    private static object? ReadValue(RegistryHive hive, RegistryView view, string path, string name)
    {
        using var root = RegistryKey.OpenBaseKey(hive, view);
        using var key = root.OpenSubKey(path);
        return key?.GetValue(name);
    }
}
