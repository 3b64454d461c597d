/*
 * Device reads through the configuration manager (cfgmgr32): the present device instance ids of a
 * setup class, and single typed properties of one device node. Each property read stands alone: a
 * device that is gone, a property it does not carry or one of another type gives null.
 */
using Windows.Win32;
using Windows.Win32.Devices.DeviceAndDriverInstallation;
using Windows.Win32.Devices.Properties;
using Windows.Win32.Foundation;

namespace EvraFen.Hardware.Native;

/// <summary>
/// Configuration-manager reads shared by the detectors, keyed by device instance id.
/// </summary>
internal static class NativeReads
{
    /// <summary>A device property key: the property set and the id within it.</summary>
    internal struct DevPropKey
    {
        public Guid FormatId;
        public uint PropertyId;
    }

    /// <summary>
    /// Instance ids of the devices of <paramref name="classGuid"/> that are present now.
    /// </summary>
    /// <exception cref="InvalidOperationException">The list could not be read.</exception>
    public static unsafe IReadOnlyList<string> PresentDevicesOfClass(Guid classGuid)
    {
        var filter = classGuid.ToString("B");
        const CM_GETIDLIST_FILTER_FLAGS flags =
            CM_GETIDLIST_FILTER_FLAGS.CM_GETIDLIST_FILTER_CLASS | CM_GETIDLIST_FILTER_FLAGS.CM_GETIDLIST_FILTER_PRESENT;
        // A device can appear between the size query and the read; the list is then asked again.
        while (true)
        {
            var result = PInvoke.CM_Get_Device_ID_List_Size(out uint length, filter, flags);
            if (result != CONFIGRET.CR_SUCCESS)
                throw new InvalidOperationException($"CM_Get_Device_ID_List_Size failed ({result}).");

            var buffer = new char[Math.Max(length, 1)];
            fixed (char* chars = buffer)
            {
                result = PInvoke.CM_Get_Device_ID_List(filter, chars, (uint)buffer.Length, flags);
            }
            if (result == CONFIGRET.CR_BUFFER_SMALL)
                continue;
            if (result != CONFIGRET.CR_SUCCESS)
                throw new InvalidOperationException($"CM_Get_Device_ID_List failed ({result}).");

            // NUL-separated ids ending in a double NUL.
            return new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries);
        }
    }

    public static string? ReadDeviceString(string instanceId, DevPropKey key) =>
        Read(instanceId, key, DEVPROPTYPE.DEVPROP_TYPE_STRING) is { } bytes
            ? System.Text.Encoding.Unicode.GetString(bytes).TrimEnd('\0')
            : null;

    public static uint? ReadDeviceUInt32(string instanceId, DevPropKey key) =>
        Read(instanceId, key, DEVPROPTYPE.DEVPROP_TYPE_UINT32) is { Length: >= 4 } bytes
            ? BitConverter.ToUInt32(bytes)
            : null;

    /// <summary>A FILETIME property, read as UTC.</summary>
    public static DateTimeOffset? ReadDeviceFileTime(string instanceId, DevPropKey key) =>
        Read(instanceId, key, DEVPROPTYPE.DEVPROP_TYPE_FILETIME) is { Length: >= 8 } bytes
            ? DateTimeOffset.FromFileTime(BitConverter.ToInt64(bytes)).ToUniversalTime()
            : null;

    /// <summary>The raw property bytes when the device carries the property with the expected type.</summary>
    private static unsafe byte[]? Read(string instanceId, DevPropKey key, DEVPROPTYPE expected)
    {
        uint node;
        fixed (char* id = instanceId)
        {
            if (PInvoke.CM_Locate_DevNode(&node, id, CM_LOCATE_DEVNODE_FLAGS.CM_LOCATE_DEVNODE_NORMAL) != CONFIGRET.CR_SUCCESS)
                return null;
        }

        var property = new DEVPROPKEY { fmtid = key.FormatId, pid = key.PropertyId };
        DEVPROPTYPE type;
        uint size = 0;
        // The first call has no buffer and only learns the size.
        var result = PInvoke.CM_Get_DevNode_Property(node, &property, &type, null, &size, 0);
        if (result != CONFIGRET.CR_BUFFER_SMALL || type != expected)
            return null;

        var buffer = new byte[size];
        fixed (byte* bytes = buffer)
        {
            result = PInvoke.CM_Get_DevNode_Property(node, &property, &type, bytes, &size, 0);
        }
        return result == CONFIGRET.CR_SUCCESS && type == expected ? buffer : null;
    }
}
