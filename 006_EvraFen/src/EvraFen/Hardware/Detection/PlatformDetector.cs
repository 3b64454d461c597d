using System.Management;
using EvraFen.Core.Model;
using Windows.Win32;
using Windows.Win32.NetworkManagement.NetManagement;
using Windows.Win32.System.Power;

namespace EvraFen.Hardware.Detection;

/// <summary>
/// Identifies what kind of device the host is, from the firmware's own description of it.
/// </summary>
/// <remarks>
/// Every input is one the machine hands over without asking: the BIOS vendor and model, the
/// chassis type the firmware reports through SMBIOS, battery presence, the Modern Standby
/// capability bit, and the domain join status. None of it is configuration.
/// </remarks>
internal static class PlatformDetector
{
    // Portable: 8 Portable, 9 Laptop, 10 Notebook, 11 Hand Held, 14 Sub Notebook, 30 Tablet,
    // 31 Convertible, 32 Detachable. These are the chassis types SMBIOS defines as portable.
    private static readonly HashSet<int> PortableChassis = [8, 9, 10, 11, 14, 30, 31, 32];

    // Desktop: 3 Desktop, 4 Low Profile Desktop, 5 Pizza Box, 6 Mini Tower, 7 Tower, 13 All in One,
    // 15 Space-saving, 16 Lunch Box, 17 Main Server Chassis, 23 Rack Mount Chassis,
    // 24 Sealed-case PC, 34 Embedded PC, 35 Mini PC, 36 Stick PC.
    private static readonly HashSet<int> DesktopChassis =
        [3, 4, 5, 6, 7, 13, 15, 16, 17, 23, 24, 34, 35, 36];

    /// <summary>
    /// Reads the platform description. The four guarded inputs are independent, so an
    /// unavailable one loses only its own field — never the rest.
    /// </summary>
    public static PlatformInfo Detect(ICollection<DetectionIssue> issues)
    {
        var (manufacturer, model) = ReadBios();
        // An empty chassis list, not null, lets ClassifyFormFactor fall back to the battery check.
        var chassis = Safe(issues, "chassis", ReadChassisTypes) ?? [];
        var hasBattery = Safe(issues, "battery", ReadHasBattery);
        return new PlatformInfo
        {
            Manufacturer = manufacturer,
            Model = model,
            IsVirtualMachine = IsVirtualMachine(manufacturer, model),
            ChassisTypes = chassis,
            HasBattery = hasBattery,
            FormFactor = ClassifyFormFactor(chassis, hasBattery),
            ModernStandby = Safe(issues, "modernStandby", ReadModernStandby),
            DomainJoined = Safe(issues, "domain", ReadDomainJoined),
        };
    }

    /// <summary>
    /// A chassis report is the answer; a missing one falls back to whether a battery is present,
    /// since a machine with one is a portable by definition.
    /// </summary>
    internal static FormFactor? ClassifyFormFactor(IReadOnlyList<int> chassis, bool? hasBattery)
    {
        // Portable is tested first, so a report that lists both a portable and a desktop code
        // counts as portable.
        if (chassis.Any(PortableChassis.Contains))
        {
            return FormFactor.Laptop;
        }

        if (chassis.Any(DesktopChassis.Contains))
        {
            return FormFactor.Desktop;
        }

        // With no usable chassis code: no battery reading gives null, a battery gives Portable,
        // none gives Desktop.
        return hasBattery is null ? null : hasBattery.Value ? FormFactor.Laptop : FormFactor.Desktop;
    }

    /// <summary>
    /// Recognises virtual machines by the identifying strings each hypervisor writes into its
    /// <c>BIOS</c> key. The <c>Microsoft Corporation / Virtual Machine</c> pair counts as virtual
    /// on its own.
    /// </summary>
    internal static bool IsVirtualMachine(string? manufacturer, string? model)
    {
        // Joined with a space so a vendor string split across the two fields is still matched; a
        // null part contributes an empty string.
        var combined = manufacturer + ' ' + model;
        // The Microsoft pair must match exactly and case-sensitively; the other names match
        // anywhere, ignoring case.
        return string.Equals(manufacturer, "Microsoft Corporation", StringComparison.Ordinal)
               && string.Equals(model, "Virtual Machine", StringComparison.Ordinal)
               || combined.Contains("VMware", StringComparison.OrdinalIgnoreCase)
               || combined.Contains("VirtualBox", StringComparison.OrdinalIgnoreCase)
               || combined.Contains("QEMU", StringComparison.OrdinalIgnoreCase);
    }

    private static (string? Manufacturer, string? Model) ReadBios()
    {
        // The 64-bit view is opened explicitly so a 32-bit process reads the same key and not a
        // redirected one.
        using var registry = Microsoft.Win32.RegistryKey.OpenBaseKey(
            Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
        using var bios = registry.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
        // A missing key or a non-string value yields null for that field only.
        return (bios?.GetValue("SystemManufacturer") as string, bios?.GetValue("SystemProductName") as string);
    }

    private static IReadOnlyList<int> ReadChassisTypes()
    {
        // Win32_SystemEnclosure.ChassisTypes is an SMBIOS-defined uint16 array, not a CIM enum,
        // so the value is simply the SMBIOS chassis-type code — matched against the sets above.
        using var chassis = new ManagementObjectSearcher("SELECT ChassisTypes FROM Win32_SystemEnclosure");
        var types = new List<int>();
        foreach (ManagementBaseObject enclosure in chassis.Get())
        {
            // Each result object is disposed as soon as it is read, inside the loop.
            using (enclosure)
            {
                if (enclosure["ChassisTypes"] is ushort[] values)
                {
                    types.AddRange(values.Select(static value => (int)value));
                }
            }
        }

        return types;
    }

    private static bool? ReadHasBattery()
    {
        // A failed call is reported as unknown, not as no battery.
        if (!PInvoke.GetSystemPowerStatus(out var status))
        {
            return null;
        }

        // 128 NoSystemBattery, 255 Unknown; low values are charge states, any of which is a battery.
        return status.BatteryFlag switch
        {
            128 => false,
            255 => null,
            _ => true,
        };
    }

    private static unsafe bool? ReadModernStandby()
    {
        var capabilities = default(SYSTEM_POWER_CAPABILITIES);
        // A nonzero NTSTATUS means the capabilities struct was not filled, so the answer is null
        // rather than a false AoAc.
        var status = PInvoke.CallNtPowerInformation(
            POWER_INFORMATION_LEVEL.SystemPowerCapabilities, null, 0,
            &capabilities, (uint)sizeof(SYSTEM_POWER_CAPABILITIES));
        return status == 0 ? capabilities.AoAc : null;
    }

    private static unsafe bool? ReadDomainJoined()
    {
        var status = PInvoke.NetGetJoinInformation(null, out var domain, out var joinStatus);
        // On failure the output buffer is not freed; only a successful call's buffer is released.
        if (status != 0)
        {
            return null;
        }

        // Freed before returning; only the join status is kept, never the domain name.
        PInvoke.NetApiBufferFree(domain.Value);
        return joinStatus == NETSETUP_JOIN_STATUS.NetSetupDomainName;
    }

    /// <summary>
    /// Runs one detection step, recording a failure as an issue instead of propagating it. A
    /// failed step must not abort the whole snapshot.
    /// </summary>
    internal static T? Safe<T>(ICollection<DetectionIssue> issues, string component, Func<T> read)
    {
        try
        {
            return read();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            issues.Add(new DetectionIssue(component, ex.Message));
            return default;
        }
    }
}
