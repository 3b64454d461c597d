/*
 * Describes one graphics adapter as an immutable record set through init-only properties; only
 * Name is required, so every other member keeps its default (zero, false or null) unless the
 * creator sets it.
 */
namespace EvraFen.Core.Model;

public sealed record GpuInfo
{
    public required string Name { get; init; }
    public ushort   VendorId    { get; init; }
    public ushort   DeviceId    { get; init; }
    public uint     SubSysId    { get; init; }

    /// <summary>
    /// Vendor stays null unless set, independently of the numeric VendorId, which defaults to zero.
    /// </summary>
    public GpuVendor? Vendor               { get; init; }
    public ulong      DedicatedMemoryBytes { get; init; }

    public string? Luid { get; init; }

    public bool IsSoftware { get; init; }
    /// <summary>
    /// These nullable flags have three states, so an unset null can be told apart from an explicit
    /// false.
    /// </summary>
    public bool? IsIntegrated { get; init; }
    public bool? HwSchSupported { get; init; }
    public bool? HwSchEnabled { get; init; }
    public bool? HwSchEnabledByDefault { get; init; }

    public string? PnpInstanceId { get; init; }
    public string? DriverVersion { get; init; }
    public DateTimeOffset? DriverDate { get; init; }
    /// <summary>The driver's WDDM version as major×1000 + minor×100 (2700 for WDDM 2.7); null when not read.</summary>
    public int? WddmVersion { get; init; }

    public int? PcieCurrentLinkWidth { get; init; }
    public int? PcieMaxLinkWidth { get; init; }
    public int? PcieCurrentLinkSpeed { get; init; }
    public int? PcieMaxLinkSpeed { get; init; }

    public int? InterruptSupport { get; init; }
}
