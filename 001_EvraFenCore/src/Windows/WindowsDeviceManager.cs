/*
 * Lists present PCI devices of the display, network or USB setup class and reads the bus type of
 * the system disk. Devices gets the present instance ids of a class from PresentDevicesOfClass and
 * keeps those under the PCI enumerator. For each one it reads the names, compatible ids and
 * interrupt support through Property, which String, StringList and UInt32 decode. SystemDiskOnUsb
 * takes a separate path: it opens the volume that holds the Windows folder and asks the storage
 * stack for its device descriptor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using Microsoft.Win32.SafeHandles;
using Windows.Win32;
using Windows.Win32.Devices.DeviceAndDriverInstallation;
using Windows.Win32.Devices.Properties;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.FileSystem;
using Windows.Win32.System.Ioctl;

namespace EvraFen.Core.Windows;

/// <summary>
/// PCI device lists through CM_Get_Device_ID_List with the present-only filter, one targeted
/// DEVPKEY per device through CM_Get_DevNode_Property, including the interrupt support bits, and
/// the system disk's bus type through IOCTL_STORAGE_QUERY_PROPERTY on its drive letter.
/// </summary>
public sealed class WindowsDeviceManager : IDeviceManager
{
    /// <summary>
    /// Matched as a prefix, so any compatible id that begins with this text counts.
    /// </summary>
    private const string XhciClassCode = @"PCI\CC_0C0330";

    /// <inheritdoc />
    public IReadOnlyList<PciDeviceEntry> Devices(DeviceKind kind)
    {
        List<PciDeviceEntry> entries = [];
        // Display and Network map to their own setup classes; every other kind, UsbXhci included,
        // maps to the USB class, and the xHCI check below narrows that list.
        foreach (var instance in PresentDevicesOfClass(kind switch
        {
            DeviceKind.Display => PInvoke.GUID_DEVCLASS_DISPLAY,
            DeviceKind.Network => PInvoke.GUID_DEVCLASS_NET,
            _ => PInvoke.GUID_DEVCLASS_USB,
        }))
        {
            // Instance ids from any other enumerator in the same class are skipped.
            if (!instance.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // xHCI controllers are recognised by their PCI class code compatible id.
            if (kind == DeviceKind.UsbXhci && !StringList(instance, PInvoke.DEVPKEY_Device_CompatibleIds)
                .Any(id => id.StartsWith(XhciClassCode, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            // The name falls back from the friendly name to the device description and then to the
            // raw instance id, so an entry never has a null name.
            string friendly = String(instance, PInvoke.DEVPKEY_Device_FriendlyName)
                ?? String(instance, PInvoke.DEVPKEY_Device_DeviceDesc) ?? instance;
            // Interrupt support stays null when the property is missing or shorter than four
            // bytes.
            entries.Add(new PciDeviceEntry(instance, friendly,
                UInt32(instance, PInvoke.DEVPKEY_PciDevice_InterruptSupport)));
        }
        return entries;
    }

    /// <inheritdoc />
    public unsafe bool? SystemDiskOnUsb()
    {
        // A Windows folder of C:\Windows yields "C:", which becomes the volume path \\.\C: below;
        // a null or empty root reports unknown.
        string? systemRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows))?.TrimEnd('\\');
        if (string.IsNullOrEmpty(systemRoot))
        {
            return null;
        }
        using SafeFileHandle handle = PInvoke.CreateFile(@"\\.\" + systemRoot, 0,
            FILE_SHARE_MODE.FILE_SHARE_READ | FILE_SHARE_MODE.FILE_SHARE_WRITE, null,
            FILE_CREATION_DISPOSITION.OPEN_EXISTING,
            FILE_FLAGS_AND_ATTRIBUTES.SECURITY_ANONYMOUS, null);
        // The open above asks for access 0, neither read nor write, which is enough for a property
        // query; a failed open reports unknown rather than false.
        if (handle.IsInvalid)
        {
            return null;
        }
        var query = new STORAGE_PROPERTY_QUERY
        {
            PropertyId = STORAGE_PROPERTY_ID.StorageDeviceProperty,
            QueryType = STORAGE_QUERY_TYPE.PropertyStandardQuery,
        };
        STORAGE_DEVICE_DESCRIPTOR descriptor;
        uint returned;
        // The answer counts only when the call succeeded and the byte count reaches past the
        // four-byte BusType field, so a short descriptor gives null; true means a USB bus, and any
        // other bus gives false.
        return PInvoke.DeviceIoControl((HANDLE)handle.DangerousGetHandle(),
            PInvoke.IOCTL_STORAGE_QUERY_PROPERTY, &query, (uint)sizeof(STORAGE_PROPERTY_QUERY),
            &descriptor, (uint)sizeof(STORAGE_DEVICE_DESCRIPTOR), &returned, null) &&
            returned >= Marshal.OffsetOf<STORAGE_DEVICE_DESCRIPTOR>(nameof(STORAGE_DEVICE_DESCRIPTOR.BusType)) + 4
            ? descriptor.BusType == STORAGE_BUS_TYPE.BusTypeUsb
            : null;
    }

    private static IReadOnlyList<string> PresentDevicesOfClass(Guid classGuid)
    {
        // Format "B" gives the braced GUID text that the class filter takes.
        string classText = classGuid.ToString("B");
        const CM_GETIDLIST_FILTER_FLAGS filter =
            CM_GETIDLIST_FILTER_FLAGS.CM_GETIDLIST_FILTER_CLASS |
            CM_GETIDLIST_FILTER_FLAGS.CM_GETIDLIST_FILTER_PRESENT;
        // Two calls: this one gives the buffer length in characters, including the NUL separators
        // and the final terminator; a failure or a zero length reads as no devices.
        if (PInvoke.CM_Get_Device_ID_List_Size(out uint length, classText, filter) != CONFIGRET.CR_SUCCESS
            || length == 0)
        {
            return [];
        }
        char[] buffer = new char[length];
        unsafe
        {
            fixed (char* chars = buffer)
            {
                // A failure here also reads as no devices, never as a partial list.
                if (PInvoke.CM_Get_Device_ID_List(classText, chars, length, filter)
                    != CONFIGRET.CR_SUCCESS)
                {
                    return [];
                }
            }
        }
        // The buffer is a NUL-separated multi-string, and the empty entries left by the
        // terminators are dropped.
        return new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Reads one raw property: the instance id is resolved to a devnode, a first call with no
    /// buffer reports the size, and a second call fills the buffer; any step that fails gives null.
    /// </summary>
    private static unsafe byte[]? Property(string instance, DEVPROPKEY key)
    {
        uint node;
        DEVPROPTYPE type;
        fixed (char* id = instance)
        {
            if (PInvoke.CM_Locate_DevNode(&node, id, CM_LOCATE_DEVNODE_FLAGS.CM_LOCATE_DEVNODE_NORMAL)
                != CONFIGRET.CR_SUCCESS)
            {
                return null;
            }
        }
        uint length = 0;
        // The return code of this sizing call is not checked; only a reported length of zero
        // decides that the property is absent.
        PInvoke.CM_Get_DevNode_Property(node, &key, &type, null, &length, 0);
        if (length == 0)
        {
            return null;
        }
        byte[] data = new byte[length];
        fixed (byte* bytes = data)
        {
            return PInvoke.CM_Get_DevNode_Property(node, &key, &type, bytes, &length, 0)
                == CONFIGRET.CR_SUCCESS ? data : null;
        }
    }

    /// <summary>
    /// Decodes the first four bytes in machine byte order; shorter data gives null.
    /// </summary>
    private static uint? UInt32(string instance, DEVPROPKEY key)
        => Property(instance, key) is { Length: >= 4 } data ? BitConverter.ToUInt32(data, 0) : null;

    /// <summary>
    /// Decodes UTF-16 text and trims the trailing NULs.
    /// </summary>
    private static string? String(string instance, DEVPROPKEY key)
    {
        byte[]? data = Property(instance, key);
        return data is null ? null : Encoding.Unicode.GetString(data).TrimEnd('\0');
    }

    /// <summary>
    /// Splits a UTF-16 multi-string into its entries; a missing property gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> StringList(string instance, DEVPROPKEY key)
    {
        byte[]? data = Property(instance, key);
        return data is null
            ? []
            : Encoding.Unicode.GetString(data).Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }
}
