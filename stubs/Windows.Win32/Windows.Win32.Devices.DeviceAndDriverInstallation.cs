/*
 * Stands in for the CsWin32-generated interop of Windows.Win32.Devices.DeviceAndDriverInstallation:
 * the configuration manager calls of cfgmgr32 (device id lists by class, locating a devnode and
 * reading its properties), the setupapi device information set calls (present devices of a class,
 * their registry properties, and a property-change restart through the class installer), the device
 * setup class GUIDs, and their structs and values as in cfgmgr32.h, setupapi.h and devguid.h.
 */
#pragma warning disable CS0649 // fields are written by native code
using System;
using System.Runtime.InteropServices;
using Windows.Win32.Devices.DeviceAndDriverInstallation;
using Windows.Win32.Devices.Properties;
using Windows.Win32.Foundation;

namespace Windows.Win32
{
    internal static partial class PInvoke
    {
        internal static readonly Guid GUID_DEVCLASS_DISPLAY = new(0x4D36E968, 0xE325, 0x11CE, 0xBF, 0xC1, 0x08, 0x00, 0x2B, 0xE1, 0x03, 0x18);
        internal static readonly Guid GUID_DEVCLASS_HDC = new(0x4D36E96A, 0xE325, 0x11CE, 0xBF, 0xC1, 0x08, 0x00, 0x2B, 0xE1, 0x03, 0x18);
        internal static readonly Guid GUID_DEVCLASS_MEDIA = new(0x4D36E96C, 0xE325, 0x11CE, 0xBF, 0xC1, 0x08, 0x00, 0x2B, 0xE1, 0x03, 0x18);
        internal static readonly Guid GUID_DEVCLASS_NET = new(0x4D36E972, 0xE325, 0x11CE, 0xBF, 0xC1, 0x08, 0x00, 0x2B, 0xE1, 0x03, 0x18);
        internal static readonly Guid GUID_DEVCLASS_SCSIADAPTER = new(0x4D36E97B, 0xE325, 0x11CE, 0xBF, 0xC1, 0x08, 0x00, 0x2B, 0xE1, 0x03, 0x18);
        internal static readonly Guid GUID_DEVCLASS_USB = new(0x36FC9E60, 0xC465, 0x11CF, 0x80, 0x56, 0x44, 0x45, 0x53, 0x54, 0x00, 0x00);

        [DllImport("CFGMGR32.dll", EntryPoint = "CM_Get_Device_ID_List_SizeW", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern unsafe CONFIGRET CM_Get_Device_ID_List_Size(uint* pulLen, PCWSTR pszFilter, CM_GETIDLIST_FILTER_FLAGS ulFlags);

        /// <summary>The length is in characters and covers the double-NUL-terminated list.</summary>
        internal static unsafe CONFIGRET CM_Get_Device_ID_List_Size(out uint pulLen, string? pszFilter, CM_GETIDLIST_FILTER_FLAGS ulFlags)
        {
            fixed (uint* length = &pulLen)
            fixed (char* filter = pszFilter)
            {
                return CM_Get_Device_ID_List_Size(length, (PCWSTR)filter, ulFlags);
            }
        }

        [DllImport("CFGMGR32.dll", EntryPoint = "CM_Get_Device_ID_ListW", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern unsafe CONFIGRET CM_Get_Device_ID_List(PCWSTR pszFilter, char* Buffer, uint BufferLen, CM_GETIDLIST_FILTER_FLAGS ulFlags);

        /// <summary>Fills Buffer with NUL-separated instance ids, ending in a double NUL.</summary>
        internal static unsafe CONFIGRET CM_Get_Device_ID_List(string? pszFilter, char* Buffer, uint BufferLen, CM_GETIDLIST_FILTER_FLAGS ulFlags)
        {
            fixed (char* filter = pszFilter)
            {
                return CM_Get_Device_ID_List((PCWSTR)filter, Buffer, BufferLen, ulFlags);
            }
        }

        [DllImport("CFGMGR32.dll", EntryPoint = "CM_Locate_DevNodeW", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe CONFIGRET CM_Locate_DevNode(uint* pdnDevInst, PWSTR pDeviceID, CM_LOCATE_DEVNODE_FLAGS ulFlags);

        /// <summary>
        /// With a null buffer only the size is reported, in bytes, and the result is
        /// CR_BUFFER_SMALL.
        /// </summary>
        [DllImport("CFGMGR32.dll", EntryPoint = "CM_Get_DevNode_PropertyW", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe CONFIGRET CM_Get_DevNode_Property(uint dnDevInst, DEVPROPKEY* PropertyKey, DEVPROPTYPE* PropertyType, [Optional] byte* PropertyBuffer, uint* PropertyBufferSize, uint ulFlags);

        [DllImport("SETUPAPI.dll", EntryPoint = "SetupDiGetClassDevsW", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern unsafe SetupDiDestroyDeviceInfoListSafeHandle SetupDiGetClassDevs([Optional] Guid* ClassGuid, PCWSTR Enumerator, HWND hwndParent, SETUP_DI_GET_CLASS_DEVS_FLAGS Flags);

        /// <summary>The set is invalid when the call failed, with the reason in the last error.</summary>
        internal static unsafe SetupDiDestroyDeviceInfoListSafeHandle SetupDiGetClassDevs(Guid? ClassGuid, string? Enumerator, HWND hwndParent, SETUP_DI_GET_CLASS_DEVS_FLAGS Flags)
        {
            Guid classGuid = ClassGuid.GetValueOrDefault();
            fixed (char* enumerator = Enumerator)
            {
                return SetupDiGetClassDevs(ClassGuid.HasValue ? &classGuid : null, (PCWSTR)enumerator, hwndParent, Flags);
            }
        }

        [DllImport("SETUPAPI.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern BOOL SetupDiDestroyDeviceInfoList(nint DeviceInfoSet);

        /// <summary>FALSE with last error 259 (ERROR_NO_MORE_ITEMS) past the last device.</summary>
        [DllImport("SETUPAPI.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe BOOL SetupDiEnumDeviceInfo(SafeHandle DeviceInfoSet, uint MemberIndex, SP_DEVINFO_DATA* DeviceInfoData);

        /// <summary>With a buffer too small the call fails (last error 122) and RequiredSize holds the size in bytes.</summary>
        [DllImport("SETUPAPI.dll", EntryPoint = "SetupDiGetDeviceRegistryPropertyW", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe BOOL SetupDiGetDeviceRegistryProperty(SafeHandle DeviceInfoSet, SP_DEVINFO_DATA* DeviceInfoData, SETUP_DI_REGISTRY_PROPERTY Property, [Optional] uint* PropertyRegDataType, [Optional] byte* PropertyBuffer, uint PropertyBufferSize, [Optional] uint* RequiredSize);

        [DllImport("SETUPAPI.dll", EntryPoint = "SetupDiSetClassInstallParamsW", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe BOOL SetupDiSetClassInstallParams(SafeHandle DeviceInfoSet, [Optional] SP_DEVINFO_DATA* DeviceInfoData, [Optional] SP_CLASSINSTALL_HEADER* ClassInstallParams, uint ClassInstallParamsSize);

        [DllImport("SETUPAPI.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe BOOL SetupDiCallClassInstaller(DI_FUNCTION InstallFunction, SafeHandle DeviceInfoSet, [Optional] SP_DEVINFO_DATA* DeviceInfoData);
    }

    /// <summary>Owns a device information set and destroys it with SetupDiDestroyDeviceInfoList.</summary>
    internal class SetupDiDestroyDeviceInfoListSafeHandle : SafeHandle
    {
        public SetupDiDestroyDeviceInfoListSafeHandle()
            : base(-1, true)
        {
        }

        public SetupDiDestroyDeviceInfoListSafeHandle(nint preexistingHandle, bool ownsHandle = true)
            : base(-1, ownsHandle)
        {
            SetHandle(preexistingHandle);
        }

        /// <summary>SetupDiGetClassDevs returns INVALID_HANDLE_VALUE on failure.</summary>
        public override bool IsInvalid => handle == -1 || handle == 0;

        protected override bool ReleaseHandle() => PInvoke.SetupDiDestroyDeviceInfoList(handle);
    }
}

namespace Windows.Win32.Devices.DeviceAndDriverInstallation
{
    internal enum CONFIGRET : uint
    {
        CR_SUCCESS = 0x00000000,
        CR_DEFAULT = 0x00000001,
        CR_OUT_OF_MEMORY = 0x00000002,
        CR_INVALID_POINTER = 0x00000003,
        CR_INVALID_FLAG = 0x00000004,
        CR_INVALID_DEVNODE = 0x00000005,
        CR_NO_SUCH_DEVNODE = 0x0000000D,
        CR_NO_SUCH_VALUE = 0x00000025,
        CR_BUFFER_SMALL = 0x0000001A,
        CR_INVALID_DATA = 0x0000001F,
        CR_ACCESS_DENIED = 0x00000033,
    }

    [Flags]
    internal enum CM_GETIDLIST_FILTER_FLAGS : uint
    {
        CM_GETIDLIST_FILTER_NONE = 0x00000000,
        CM_GETIDLIST_FILTER_ENUMERATOR = 0x00000001,
        CM_GETIDLIST_FILTER_SERVICE = 0x00000002,
        CM_GETIDLIST_FILTER_EJECTRELATIONS = 0x00000004,
        CM_GETIDLIST_FILTER_REMOVALRELATIONS = 0x00000008,
        CM_GETIDLIST_FILTER_POWERRELATIONS = 0x00000010,
        CM_GETIDLIST_FILTER_BUSRELATIONS = 0x00000020,
        CM_GETIDLIST_DONOTGENERATE = 0x10000040,
        CM_GETIDLIST_FILTER_TRANSPORTRELATIONS = 0x00000080,
        CM_GETIDLIST_FILTER_PRESENT = 0x00000100,
        CM_GETIDLIST_FILTER_CLASS = 0x00000200,
    }

    internal enum CM_LOCATE_DEVNODE_FLAGS : uint
    {
        CM_LOCATE_DEVNODE_NORMAL = 0x00000000,
        CM_LOCATE_DEVNODE_PHANTOM = 0x00000001,
        CM_LOCATE_DEVNODE_CANCELREMOVE = 0x00000002,
        CM_LOCATE_DEVNODE_NOVALIDATION = 0x00000004,
    }

    [Flags]
    internal enum SETUP_DI_GET_CLASS_DEVS_FLAGS : uint
    {
        DIGCF_DEFAULT = 0x00000001,
        DIGCF_PRESENT = 0x00000002,
        DIGCF_ALLCLASSES = 0x00000004,
        DIGCF_PROFILE = 0x00000008,
        DIGCF_DEVICEINTERFACE = 0x00000010,
    }

    internal enum SETUP_DI_REGISTRY_PROPERTY : uint
    {
        SPDRP_DEVICEDESC = 0x00000000,
        SPDRP_HARDWAREID = 0x00000001,
        SPDRP_COMPATIBLEIDS = 0x00000002,
        SPDRP_SERVICE = 0x00000004,
        SPDRP_CLASS = 0x00000007,
        SPDRP_CLASSGUID = 0x00000008,
        SPDRP_DRIVER = 0x00000009,
        SPDRP_CONFIGFLAGS = 0x0000000A,
        SPDRP_MFG = 0x0000000B,
        SPDRP_FRIENDLYNAME = 0x0000000C,
        SPDRP_LOCATION_INFORMATION = 0x0000000D,
        SPDRP_PHYSICAL_DEVICE_OBJECT_NAME = 0x0000000E,
    }

    /// <summary>One device of a set: its class, devnode and a reserved pointer (32 bytes in a 64-bit process).</summary>
    internal struct SP_DEVINFO_DATA
    {
        internal uint cbSize;
        internal Guid ClassGuid;
        internal uint DevInst;
        internal nuint Reserved;
    }

    internal enum DI_FUNCTION : uint
    {
        DIF_SELECTDEVICE = 0x00000001,
        DIF_INSTALLDEVICE = 0x00000002,
        DIF_ASSIGNRESOURCES = 0x00000003,
        DIF_PROPERTIES = 0x00000004,
        DIF_REMOVE = 0x00000005,
        DIF_PROPERTYCHANGE = 0x00000012,
    }

    internal struct SP_CLASSINSTALL_HEADER
    {
        internal uint cbSize;
        internal DI_FUNCTION InstallFunction;
    }

    /// <summary>DIF_PROPERTYCHANGE parameters: DICS_PROPCHANGE restarts the device.</summary>
    internal struct SP_PROPCHANGE_PARAMS
    {
        internal SP_CLASSINSTALL_HEADER ClassInstallHeader;
        internal SETUP_DI_STATE_CHANGE StateChange;
        internal SETUP_DI_PROPERTY_CHANGE_SCOPE Scope;
        internal uint HwProfile;
    }

    internal enum SETUP_DI_STATE_CHANGE : uint
    {
        DICS_ENABLE = 0x00000001,
        DICS_DISABLE = 0x00000002,
        DICS_PROPCHANGE = 0x00000003,
        DICS_START = 0x00000004,
        DICS_STOP = 0x00000005,
    }

    internal enum SETUP_DI_PROPERTY_CHANGE_SCOPE : uint
    {
        DICS_FLAG_GLOBAL = 0x00000001,
        DICS_FLAG_CONFIGSPECIFIC = 0x00000002,
    }
}
