/*
 * Stands in for the CsWin32-generated interop of Windows.Win32.Devices.Properties: DEVPROPTYPE and
 * the device property keys the code reads (devpkey.h, and pciprop.h for the PCI interrupt support
 * bits). DEVPROPKEY itself belongs to Windows.Win32.Foundation.
 */
#pragma warning disable CS0649 // fields are written by native code
using System;
using Windows.Win32.Foundation;

namespace Windows.Win32
{
    internal static partial class PInvoke
    {
        private static readonly Guid DeviceBase = new(0xA45C254E, 0xDF1C, 0x4EFD, 0x80, 0x20, 0x67, 0xD1, 0x46, 0xA8, 0x50, 0xE0);
        private static readonly Guid DriverBase = new(0xA8B865DD, 0x2E3D, 0x4094, 0xAD, 0x97, 0xE5, 0x93, 0xA7, 0x0C, 0x75, 0xD6);
        private static readonly Guid PciDeviceBase = new(0x3AB22E31, 0x8264, 0x4B4E, 0x9A, 0xF5, 0xA8, 0xD2, 0xD8, 0xE3, 0x3E, 0x62);

        internal static readonly DEVPROPKEY DEVPKEY_Device_DeviceDesc = new() { fmtid = DeviceBase, pid = 2 };
        internal static readonly DEVPROPKEY DEVPKEY_Device_CompatibleIds = new() { fmtid = DeviceBase, pid = 4 };
        internal static readonly DEVPROPKEY DEVPKEY_Device_Driver = new() { fmtid = DeviceBase, pid = 11 };
        internal static readonly DEVPROPKEY DEVPKEY_Device_FriendlyName = new() { fmtid = DeviceBase, pid = 14 };
        internal static readonly DEVPROPKEY DEVPKEY_Device_ProblemCode = new() { fmtid = new(0x4340A6C5, 0x93FA, 0x4706, 0x97, 0x2C, 0x7B, 0x64, 0x80, 0x08, 0xA5, 0xA7), pid = 3 };
        internal static readonly DEVPROPKEY DEVPKEY_Device_DriverDate = new() { fmtid = DriverBase, pid = 2 };
        internal static readonly DEVPROPKEY DEVPKEY_Device_DriverVersion = new() { fmtid = DriverBase, pid = 3 };
        internal static readonly DEVPROPKEY DEVPKEY_Device_DriverInfPath = new() { fmtid = DriverBase, pid = 5 };
        internal static readonly DEVPROPKEY DEVPKEY_Device_DriverProvider = new() { fmtid = DriverBase, pid = 9 };
        internal static readonly DEVPROPKEY DEVPKEY_PciDevice_InterruptSupport = new() { fmtid = PciDeviceBase, pid = 14 };
    }
}

namespace Windows.Win32.Devices.Properties
{
    /// <summary>A base type, optionally combined with DEVPROP_TYPEMOD_ARRAY or _LIST.</summary>
    internal enum DEVPROPTYPE : uint
    {
        DEVPROP_TYPE_EMPTY = 0x00000000,
        DEVPROP_TYPE_NULL = 0x00000001,
        DEVPROP_TYPE_SBYTE = 0x00000002,
        DEVPROP_TYPE_BYTE = 0x00000003,
        DEVPROP_TYPE_INT16 = 0x00000004,
        DEVPROP_TYPE_UINT16 = 0x00000005,
        DEVPROP_TYPE_INT32 = 0x00000006,
        DEVPROP_TYPE_UINT32 = 0x00000007,
        DEVPROP_TYPE_INT64 = 0x00000008,
        DEVPROP_TYPE_UINT64 = 0x00000009,
        DEVPROP_TYPE_FLOAT = 0x0000000A,
        DEVPROP_TYPE_DOUBLE = 0x0000000B,
        DEVPROP_TYPE_DECIMAL = 0x0000000C,
        DEVPROP_TYPE_GUID = 0x0000000D,
        DEVPROP_TYPE_CURRENCY = 0x0000000E,
        DEVPROP_TYPE_DATE = 0x0000000F,
        DEVPROP_TYPE_FILETIME = 0x00000010,
        DEVPROP_TYPE_BOOLEAN = 0x00000011,
        DEVPROP_TYPE_STRING = 0x00000012,
        DEVPROP_TYPE_STRING_LIST = 0x00002012,
        DEVPROP_TYPE_SECURITY_DESCRIPTOR = 0x00000013,
        DEVPROP_TYPE_SECURITY_DESCRIPTOR_STRING = 0x00000014,
        DEVPROP_TYPE_DEVPROPKEY = 0x00000015,
        DEVPROP_TYPE_DEVPROPTYPE = 0x00000016,
        DEVPROP_TYPE_BINARY = 0x00001003,
        DEVPROP_TYPE_ERROR = 0x00000017,
        DEVPROP_TYPE_NTSTATUS = 0x00000018,
        DEVPROP_TYPE_STRING_INDIRECT = 0x00000019,
        DEVPROP_TYPEMOD_ARRAY = 0x00001000,
        DEVPROP_TYPEMOD_LIST = 0x00002000,
    }
}
