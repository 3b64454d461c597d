/*
 * Collects the driver loaded for each present device in six setup classes and reads its properties
 * one by one. Detect walks the class list in order and asks NativeReads for the present device
 * instance ids of each class through PlatformDetector.Safe, labelled "drivers.{kind}". Read then
 * turns each instance id into a DriverInfo using property keys converted by Key.
 */
using EvraFen.Core.Model;
using EvraFen.Hardware.Native;
using Windows.Win32;
using Windows.Win32.Foundation;

namespace EvraFen.Hardware.Detection;

/// <summary>
/// The decisive <b>stale-driver</b> section: the driver that is <em>actually loaded</em> for
/// every display, network, sound, disk and USB device, its date, and whether it carries a
/// problem code.
/// </summary>
internal static class DriverDetector
{
    public static IReadOnlyList<DriverInfo> Detect(ICollection<DetectionIssue> issues)
    {
        // Two GUIDs, SCSI adapters and hard-disk controllers, both map to HardDisk, so that kind
        // gathers devices from both classes.
        var classes = new[]
        {
            (DriverClassKind.Display, PInvoke.GUID_DEVCLASS_DISPLAY),
            (DriverClassKind.Network, PInvoke.GUID_DEVCLASS_NET),
            (DriverClassKind.SoundVideo, PInvoke.GUID_DEVCLASS_MEDIA),
            (DriverClassKind.HardDisk, PInvoke.GUID_DEVCLASS_SCSIADAPTER),
            (DriverClassKind.HardDisk, PInvoke.GUID_DEVCLASS_HDC),
            (DriverClassKind.Usb, PInvoke.GUID_DEVCLASS_USB),
        };

        var result = new List<DriverInfo>();
        foreach (var (kind, guid) in classes)
        {
            foreach (string instance in PlatformDetector.Safe(issues, $"drivers.{kind}",
                         () => NativeReads.PresentDevicesOfClass(guid)) ?? [])
            {
                result.Add(Read(kind, instance));
            }
        }
        return result;
    }

    private static DriverInfo Read(DriverClassKind kind, string instance)
    {
        // Each property is read on its own and any of them may be null, except Name, which falls
        // back to the instance id. A ProblemCode that is present is read as unsigned and cast to
        // int.
        var info = new DriverInfo
        {
            Class = kind,
            InstanceId = instance,
            // The node's FriendlyName with the class's own description as the fallback,
            // then the bare instance id (root-enumerated nodes carry neither).
            Name = NativeReads.ReadDeviceString(instance, Key(PInvoke.DEVPKEY_Device_FriendlyName))
                ?? NativeReads.ReadDeviceString(instance, Key(PInvoke.DEVPKEY_Device_DeviceDesc))
                ?? instance,
            Provider = NativeReads.ReadDeviceString(instance, Key(PInvoke.DEVPKEY_Device_DriverProvider)),
            Version = NativeReads.ReadDeviceString(instance, Key(PInvoke.DEVPKEY_Device_DriverVersion)),
            Date = NativeReads.ReadDeviceFileTime(instance, Key(PInvoke.DEVPKEY_Device_DriverDate)),
            InfPath = NativeReads.ReadDeviceString(instance, Key(PInvoke.DEVPKEY_Device_DriverInfPath)),
            ProblemCode = NativeReads.ReadDeviceUInt32(instance, Key(PInvoke.DEVPKEY_Device_ProblemCode)) is { } p
                ? (int)p : null,
            DriverKey = NativeReads.ReadDeviceString(instance, Key(PInvoke.DEVPKEY_Device_Driver)),
        };
        return info;
    }

    /// <summary>
    /// Copies the format id and property id from the generated DEVPROPKEY into the key type that
    /// the NativeReads helpers take.
    /// </summary>
    private static NativeReads.DevPropKey Key(DEVPROPKEY key) =>
        new() { FormatId = key.fmtid, PropertyId = key.pid };
}
