/*
 * Bundles one hardware scan into a record filled through object initializers. Only Platform is
 * required, so readers must treat a null single value as not collected and an empty list as
 * nothing found. Record equality compares the list properties with their own Equals, which is by
 * reference for arrays and List, and with-expressions copy them shallowly.
 */
namespace EvraFen.Core.Model;

/// <summary>
/// Point-in-time combined snapshot produced by <c>HardwareScanner</c>.
/// Collections default to empty; single-value sections are null when
/// they were not collected.
/// </summary>
public sealed record HardwareSnapshot
{
    /// <summary>
    /// Marked required, so an initializer that omits Platform is a compile error; it is the only
    /// section without a default.
    /// </summary>
    public required PlatformInfo  Platform        { get; init; }
    /// <summary>
    /// A null Cpu means this section was not collected, not that the machine has no CPU.
    /// </summary>
    public CpuInfo?               Cpu             { get; init; }
    /// <summary>
    /// Lists start as an empty collection, so a collector that never runs leaves zero items rather
    /// than null.
    /// </summary>
    public IReadOnlyList<GpuInfo> Gpus            { get; init; } = [];
    public IReadOnlyList<DisplayInfo> Displays    { get; init; } = [];
    public MemoryInfo?            Memory          { get; init; }
    public StorageInfo?           Storage         { get; init; }
    public IReadOnlyList<NetAdapterInfo> NetAdapters { get; init; } = [];
    public SecurityInfo?          Security        { get; init; }
    public IReadOnlyList<string>  AntiCheat       { get; init; } = [];
    public IReadOnlyList<string>  RunningOverlays { get; init; } = [];
    public IReadOnlyList<StartupItemInfo> StartupItems { get; init; } = [];
    public IReadOnlyList<GameLibraryInfo> GameLibraries { get; init; } = [];

    /// <summary>
    /// True when Windows has a reboot pending — null if
    /// the scanner didn't probe.
    /// </summary>
    public bool? RebootPending          { get; init; }

    /// <summary>
    /// Raw value of HKLM:\SYSTEM\CurrentControlSet\Control\
    /// GraphicsDrivers!HwSchMode. Null if the value is missing.
    /// </summary>
    public int? HwSchModeRegistry       { get; init; }

    /// <summary>Installed drivers.</summary>
    public IReadOnlyList<DriverInfo> Drivers { get; init; } = [];

    /// <summary>
    /// Motherboard / BIOS information.
    /// </summary>
    public BiosInfo? Bios { get; init; }

    /// <summary>
    /// BypassIO status entries.
    /// </summary>
    public IReadOnlyList<BypassIoInfo> BypassIo { get; init; } = [];

    /// <summary>
    /// Power-status snapshot.
    /// </summary>
    public PowerStatusInfo? PowerStatus { get; init; }

    /// <summary>
    /// True if Recall is installed — null if not probed.
    /// </summary>
    public bool? RecallInstalled        { get; init; }

    /// <summary>
    /// Per-collector failures collected at the moment the snapshot
    /// was taken. Empty when the scan was fully clean.
    /// </summary>
    public IReadOnlyList<DetectionIssue> Issues { get; init; } = [];
}
