using EvraFen.Core.Model;

namespace EvraFen.Core.Engine;

/// <summary>
/// The audit's driver tests: which loaded drivers belong to a physical network card or to a
/// sound chip, the two classes whose driver matters for games besides the GPU's.
/// </summary>
public static partial class AuditChecks
{
    /// <summary>
    /// The device instances of the Ethernet and Wi-Fi adapters, compared without regard to case.
    /// Virtual adapters are left out by their kind, and those with no instance path are skipped.
    /// </summary>
    public static IReadOnlySet<string> PhysicalNicInstances(HardwareSnapshot hardware) =>
        hardware.NetAdapters
            .Where(n => n.Kind is NetAdapterKind.Ethernet or NetAdapterKind.Wifi && n.ClassInstance is not null)
            .Select(n => n.ClassInstance!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>A network-class driver whose device is one of the physical adapters.</summary>
    public static bool IsPhysicalNic(DriverInfo driver, IReadOnlySet<string> physicalNics) =>
        driver.Class == DriverClassKind.Network && physicalNics.Contains(driver.InstanceId);

    /// <summary>
    /// A sound-class driver on the HD Audio or PCI bus, as a chip on the board or a card is;
    /// USB headsets and virtual devices fall outside.
    /// </summary>
    public static bool IsSoundChip(DriverInfo driver) =>
        driver.Class == DriverClassKind.SoundVideo
        && (driver.IsPci || driver.InstanceId.StartsWith(@"HDAUDIO\", StringComparison.OrdinalIgnoreCase));
}
