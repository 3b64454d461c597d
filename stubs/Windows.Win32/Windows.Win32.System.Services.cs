/*
 * Stands in for the CsWin32-generated interop of Windows.Win32.System.Services: the service control
 * manager calls of advapi32 (open, query and change a service's configuration, query its status,
 * enumerate running services), their structs, enums and access rights as in winsvc.h, and the
 * CloseServiceHandleSafeHandle that owns the SC_HANDLEs they return.
 */
#pragma warning disable CS0649 // fields are written by native code
using System;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.Services;

namespace Windows.Win32
{
    internal static partial class PInvoke
    {
        internal const uint SC_MANAGER_CONNECT = 0x0001;
        internal const uint SC_MANAGER_ENUMERATE_SERVICE = 0x0004;
        internal const uint SERVICE_QUERY_CONFIG = 0x0001;
        internal const uint SERVICE_CHANGE_CONFIG = 0x0002;
        internal const uint SERVICE_QUERY_STATUS = 0x0004;

        [DllImport("ADVAPI32.dll", EntryPoint = "OpenSCManagerW", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern CloseServiceHandleSafeHandle OpenSCManager(PCWSTR lpMachineName, PCWSTR lpDatabaseName, uint dwDesiredAccess);

        /// <summary>Null names open the active database on the local machine.</summary>
        internal static unsafe CloseServiceHandleSafeHandle OpenSCManager(string? lpMachineName, string? lpDatabaseName, uint dwDesiredAccess)
        {
            fixed (char* machine = lpMachineName)
            fixed (char* database = lpDatabaseName)
            {
                return OpenSCManager((PCWSTR)machine, (PCWSTR)database, dwDesiredAccess);
            }
        }

        [DllImport("ADVAPI32.dll", EntryPoint = "OpenServiceW", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern CloseServiceHandleSafeHandle OpenService(SafeHandle hSCManager, PCWSTR lpServiceName, uint dwDesiredAccess);

        /// <summary>An invalid handle with last error 1060 means no such service.</summary>
        internal static unsafe CloseServiceHandleSafeHandle OpenService(SafeHandle hSCManager, string lpServiceName, uint dwDesiredAccess)
        {
            fixed (char* name = lpServiceName)
            {
                return OpenService(hSCManager, (PCWSTR)name, dwDesiredAccess);
            }
        }

        [DllImport("ADVAPI32.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern BOOL CloseServiceHandle(SC_HANDLE hSCObject);

        [DllImport("ADVAPI32.dll", EntryPoint = "ChangeServiceConfigW", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern unsafe BOOL ChangeServiceConfig(SafeHandle hService, ENUM_SERVICE_TYPE dwServiceType, SERVICE_START_TYPE dwStartType, SERVICE_ERROR dwErrorControl, PCWSTR lpBinaryPathName, PCWSTR lpLoadOrderGroup, uint* lpdwTagId, PCWSTR lpDependencies, PCWSTR lpServiceStartName, PCWSTR lpPassword, PCWSTR lpDisplayName);

        /// <summary>
        /// A null string and SERVICE_NO_CHANGE leave that part of the configuration as it is; the
        /// tag id is not asked for.
        /// </summary>
        internal static unsafe BOOL ChangeServiceConfig(SafeHandle hService, ENUM_SERVICE_TYPE dwServiceType, SERVICE_START_TYPE dwStartType, SERVICE_ERROR dwErrorControl, string? lpBinaryPathName, string? lpLoadOrderGroup, string? lpDependencies, string? lpServiceStartName, string? lpPassword, string? lpDisplayName)
        {
            fixed (char* binaryPath = lpBinaryPathName)
            fixed (char* loadOrderGroup = lpLoadOrderGroup)
            fixed (char* dependencies = lpDependencies)
            fixed (char* serviceStartName = lpServiceStartName)
            fixed (char* password = lpPassword)
            fixed (char* displayName = lpDisplayName)
            {
                return ChangeServiceConfig(hService, dwServiceType, dwStartType, dwErrorControl, binaryPath, loadOrderGroup, null, dependencies, serviceStartName, password, displayName);
            }
        }

        [DllImport("ADVAPI32.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe BOOL ChangeServiceConfig2W(SafeHandle hService, SERVICE_CONFIG dwInfoLevel, [Optional] void* lpInfo);

        /// <summary>The buffer holds the struct and the strings it points to, at most 8 KB.</summary>
        [DllImport("ADVAPI32.dll", EntryPoint = "QueryServiceConfigW", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe BOOL QueryServiceConfig(SafeHandle hService, [Optional] QUERY_SERVICE_CONFIGW* lpServiceConfig, uint cbBufSize, uint* pcbBytesNeeded);

        [DllImport("ADVAPI32.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe BOOL QueryServiceConfig2W(SafeHandle hService, SERVICE_CONFIG dwInfoLevel, [Optional] byte* lpBuffer, uint cbBufSize, uint* pcbBytesNeeded);

        [DllImport("ADVAPI32.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe BOOL QueryServiceStatus(SafeHandle hService, SERVICE_STATUS* lpServiceStatus);

        [DllImport("ADVAPI32.dll", EntryPoint = "EnumServicesStatusExW", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern unsafe BOOL EnumServicesStatusEx(SafeHandle hSCManager, SC_ENUM_TYPE InfoLevel, ENUM_SERVICE_TYPE dwServiceType, ENUM_SERVICE_STATE dwServiceState, byte* lpServices, uint cbBufSize, uint* pcbBytesNeeded, uint* lpServicesReturned, uint* lpResumeHandle, PCWSTR pszGroupName);

        /// <summary>
        /// FALSE with last error 234 (ERROR_MORE_DATA) means the buffer held only part of the list;
        /// the resume handle carries the position to the next call.
        /// </summary>
        internal static unsafe BOOL EnumServicesStatusEx(SafeHandle hSCManager, SC_ENUM_TYPE InfoLevel, ENUM_SERVICE_TYPE dwServiceType, ENUM_SERVICE_STATE dwServiceState, Span<byte> lpServices, out uint pcbBytesNeeded, out uint lpServicesReturned, ref uint lpResumeHandle, string? pszGroupName)
        {
            fixed (byte* services = lpServices)
            fixed (uint* needed = &pcbBytesNeeded)
            fixed (uint* returned = &lpServicesReturned)
            fixed (uint* resume = &lpResumeHandle)
            fixed (char* group = pszGroupName)
            {
                return EnumServicesStatusEx(hSCManager, InfoLevel, dwServiceType, dwServiceState, services, (uint)lpServices.Length, needed, returned, resume, group);
            }
        }
    }

    /// <summary>Owns an SC_HANDLE and closes it with CloseServiceHandle.</summary>
    internal class CloseServiceHandleSafeHandle : SafeHandle
    {
        public CloseServiceHandleSafeHandle()
            : base(0, true)
        {
        }

        public CloseServiceHandleSafeHandle(nint preexistingHandle, bool ownsHandle = true)
            : base(0, ownsHandle)
        {
            SetHandle(preexistingHandle);
        }

        public override bool IsInvalid => handle == 0;

        protected override bool ReleaseHandle() => PInvoke.CloseServiceHandle(new SC_HANDLE(handle));
    }
}

namespace Windows.Win32.System.Services
{
    /// <summary>A service control manager or service handle.</summary>
    internal readonly partial struct SC_HANDLE
    {
        internal readonly nint Value;

        internal SC_HANDLE(nint value) => Value = value;
    }

    [Flags]
    internal enum ENUM_SERVICE_TYPE : uint
    {
        SERVICE_KERNEL_DRIVER = 0x00000001,
        SERVICE_FILE_SYSTEM_DRIVER = 0x00000002,
        SERVICE_ADAPTER = 0x00000004,
        SERVICE_RECOGNIZER_DRIVER = 0x00000008,
        SERVICE_DRIVER = 0x0000000B,
        SERVICE_WIN32_OWN_PROCESS = 0x00000010,
        SERVICE_WIN32_SHARE_PROCESS = 0x00000020,
        SERVICE_WIN32 = 0x00000030,
        SERVICE_INTERACTIVE_PROCESS = 0x00000100,
        SERVICE_NO_CHANGE = 0xFFFFFFFF,
    }

    /// <summary>Numbered as the start values: boot 0, system 1, automatic 2, demand 3, disabled 4.</summary>
    internal enum SERVICE_START_TYPE : uint
    {
        SERVICE_BOOT_START = 0,
        SERVICE_SYSTEM_START = 1,
        SERVICE_AUTO_START = 2,
        SERVICE_DEMAND_START = 3,
        SERVICE_DISABLED = 4,
        SERVICE_NO_CHANGE = 0xFFFFFFFF,
    }

    internal enum SERVICE_ERROR : uint
    {
        SERVICE_ERROR_IGNORE = 0,
        SERVICE_ERROR_NORMAL = 1,
        SERVICE_ERROR_SEVERE = 2,
        SERVICE_ERROR_CRITICAL = 3,
        SERVICE_NO_CHANGE = 0xFFFFFFFF,
    }

    /// <summary>The info levels of ChangeServiceConfig2 and QueryServiceConfig2.</summary>
    internal enum SERVICE_CONFIG : uint
    {
        SERVICE_CONFIG_DESCRIPTION = 1,
        SERVICE_CONFIG_FAILURE_ACTIONS = 2,
        SERVICE_CONFIG_DELAYED_AUTO_START_INFO = 3,
        SERVICE_CONFIG_FAILURE_ACTIONS_FLAG = 4,
        SERVICE_CONFIG_SERVICE_SID_INFO = 5,
        SERVICE_CONFIG_REQUIRED_PRIVILEGES_INFO = 6,
        SERVICE_CONFIG_PRESHUTDOWN_INFO = 7,
        SERVICE_CONFIG_TRIGGER_INFO = 8,
        SERVICE_CONFIG_PREFERRED_NODE = 9,
        SERVICE_CONFIG_LAUNCH_PROTECTED = 12,
    }

    internal struct SERVICE_DELAYED_AUTO_START_INFO
    {
        internal BOOL fDelayedAutostart;
    }

    internal struct QUERY_SERVICE_CONFIGW
    {
        internal ENUM_SERVICE_TYPE dwServiceType;
        internal SERVICE_START_TYPE dwStartType;
        internal SERVICE_ERROR dwErrorControl;
        internal PWSTR lpBinaryPathName;
        internal PWSTR lpLoadOrderGroup;
        internal uint dwTagId;
        internal PWSTR lpDependencies;
        internal PWSTR lpServiceStartName;
        internal PWSTR lpDisplayName;
    }

    internal enum SERVICE_STATUS_CURRENT_STATE : uint
    {
        SERVICE_STOPPED = 1,
        SERVICE_START_PENDING = 2,
        SERVICE_STOP_PENDING = 3,
        SERVICE_RUNNING = 4,
        SERVICE_CONTINUE_PENDING = 5,
        SERVICE_PAUSE_PENDING = 6,
        SERVICE_PAUSED = 7,
    }

    internal struct SERVICE_STATUS
    {
        internal ENUM_SERVICE_TYPE dwServiceType;
        internal SERVICE_STATUS_CURRENT_STATE dwCurrentState;
        internal uint dwControlsAccepted;
        internal uint dwWin32ExitCode;
        internal uint dwServiceSpecificExitCode;
        internal uint dwCheckPoint;
        internal uint dwWaitHint;
    }

    internal enum SC_ENUM_TYPE
    {
        SC_ENUM_PROCESS_INFO = 0,
    }

    internal enum ENUM_SERVICE_STATE : uint
    {
        SERVICE_ACTIVE = 0x00000001,
        SERVICE_INACTIVE = 0x00000002,
        SERVICE_STATE_ALL = 0x00000003,
    }
}
