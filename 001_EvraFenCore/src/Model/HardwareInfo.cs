using System.Collections.Generic;

namespace EvraFen.Core.Model;

public sealed record DisplayInfo
{
    public required string DeviceName { get; init; }
    public required string AdapterName { get; init; }
    public string? AdapterHardwareId { get; init; }
    public string? MonitorName { get; init; }
    public bool Primary { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public int CurrentHz { get; init; }
    public int MaxHzAtResolution { get; init; }
    public int BitsPerPixel { get; init; }
}

public sealed record MemoryModuleInfo
{
    public string? Locator { get; init; }
    public string? Bank { get; init; }
    public ulong CapacityBytes { get; init; }
    /// <summary>
    /// A null speed means it was not reported, not zero.
    /// </summary>
    public int? SpeedMts { get; init; }
    public int? ConfiguredSpeedMts { get; init; }
    public int? SmbiosType { get; init; }
    public string? Manufacturer { get; init; }
    public string? PartNumber { get; init; }
}

/// <summary>
/// TotalBytes is stored apart from Modules, so it can differ from the sum of module capacities.
/// </summary>
public sealed record MemoryInfo(
    ulong TotalBytes,
    IReadOnlyList<MemoryModuleInfo> Modules);

public sealed record StorageInfo
{
    public required string SystemDrive { get; init; }
    public ulong TotalBytes { get; init; }
    public ulong FreeBytes { get; init; }
    /// <summary>
    /// DiskMediaKind is set on its own from SystemDiskBus, so a disk can have a known bus and an
    /// unknown media kind, or the reverse.
    /// </summary>
    public DiskMediaKind SystemDiskMedia { get; init; }
    public string? SystemDiskBus { get; init; }
    /// <summary>
    /// Null means the TRIM state could not be read, which is not the same as false.
    /// </summary>
    public bool? TrimEnabled { get; init; }
}

public sealed record NetKeywordInfo(
    string Keyword,
    string? CurrentValue,
    string? DefaultValue,
    IReadOnlyList<string> ValidValues);

/// <summary>
/// What the firmware says the machine is. Every field but the chassis list is null when its read
/// failed, so an unknown value never reads as false.
/// </summary>
public sealed record PlatformInfo
{
    public string? Manufacturer { get; init; }
    public string? Model { get; init; }
    public bool IsVirtualMachine { get; init; }
    /// <summary>SMBIOS chassis-type codes; empty when none were reported.</summary>
    public IReadOnlyList<int> ChassisTypes { get; init; } = [];
    public bool? HasBattery { get; init; }
    public FormFactor? FormFactor { get; init; }
    public bool? ModernStandby { get; init; }
    public bool? DomainJoined { get; init; }
}

/// <summary>Motherboard firmware: maker, version and release date, each null when not reported.</summary>
public sealed record BiosInfo(string? Manufacturer, string? Version, DateTimeOffset? ReleaseDate);

/// <summary>Power source (null when the firmware does not say) and whether battery saver is on.</summary>
public sealed record PowerStatusInfo(bool? OnAcPower, bool BatterySaver);

/// <summary>
/// BypassIO on the volume holding <paramref name="Path"/>; the failing driver and its reason are
/// given only when it is not supported.
/// </summary>
public sealed record BypassIoInfo(string Path, bool Supported, string? FailingDriver, string? FailureReason);

/// <summary>One collector that failed during a scan, and why; the rest of the scan still stands.</summary>
public sealed record DetectionIssue(string Component, string Message);

/// <summary>The device setup classes whose loaded drivers are listed.</summary>
public enum DriverClassKind
{
    Display,
    Network,
    SoundVideo,
    HardDisk,
    Usb,
}

/// <summary>
/// The driver loaded for one present device. Every property read on its own may be null when the
/// device does not carry it.
/// </summary>
public sealed record DriverInfo
{
    public required DriverClassKind Class { get; init; }
    public required string InstanceId { get; init; }
    public required string Name { get; init; }
    public string? Provider { get; init; }
    public string? Version { get; init; }
    public DateTimeOffset? Date { get; init; }
    public string? InfPath { get; init; }
    /// <summary>The device manager problem code; 0 when the device works, null when not read.</summary>
    public int? ProblemCode { get; init; }
    public string? DriverKey { get; init; }

    /// <summary>A device enumerated on the PCI bus.</summary>
    public bool IsPci => InstanceId.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True for a package installed on top of Windows (its INF was copied in as oemNN.inf), false
    /// for an inbox driver, null when the INF was not read.
    /// </summary>
    public bool? IsInstalledPackage => InfPath is null ? null : InfPath.StartsWith("oem", StringComparison.OrdinalIgnoreCase);
}
