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
