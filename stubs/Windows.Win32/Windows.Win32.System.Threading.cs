/*
 * Stands in for the CsWin32-generated interop of Windows.Win32.System.Threading: opening,
 * terminating and naming processes, the process token, and the system CPU times, as in
 * processthreadsapi.h.
 */
#pragma warning disable CS0649 // fields are written by native code
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Windows.Win32.Foundation;
using Windows.Win32.Security;
using Windows.Win32.System.Threading;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace Windows.Win32
{
    internal static partial class PInvoke
    {
        [DllImport("KERNEL32.dll", EntryPoint = "OpenProcess", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern SafeFileHandle OpenProcessCore(PROCESS_ACCESS_RIGHTS dwDesiredAccess, BOOL bInheritHandle, uint dwProcessId);

        /// <summary>
        /// The handle is owned and closed with CloseHandle; an invalid handle means the open
        /// failed, with the reason in the last error (5 denied, 87 no such process).
        /// </summary>
        internal static SafeFileHandle OpenProcess_SafeHandle(PROCESS_ACCESS_RIGHTS dwDesiredAccess, BOOL bInheritHandle, uint dwProcessId)
            => OpenProcessCore(dwDesiredAccess, bInheritHandle, dwProcessId);

        [DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern BOOL TerminateProcess(SafeHandle hProcess, uint uExitCode);

        [DllImport("KERNEL32.dll", EntryPoint = "GetCurrentProcess", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern HANDLE GetCurrentProcessCore();

        /// <summary>
        /// The pseudo handle for this process, wrapped without ownership: disposing it closes
        /// nothing.
        /// </summary>
        internal static SafeFileHandle GetCurrentProcess_SafeHandle() => new(GetCurrentProcessCore(), ownsHandle: false);

        [DllImport("ADVAPI32.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern BOOL OpenProcessToken(SafeHandle ProcessHandle, TOKEN_ACCESS_MASK DesiredAccess, out SafeFileHandle TokenHandle);

        /// <summary>Idle, kernel and user time summed over all processors; kernel time includes idle time.</summary>
        [DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern BOOL GetSystemTimes(out FILETIME lpIdleTime, out FILETIME lpKernelTime, out FILETIME lpUserTime);
    }
}

namespace Windows.Win32.System.Threading
{
    [global::System.Flags]
    internal enum PROCESS_ACCESS_RIGHTS : uint
    {
        PROCESS_TERMINATE = 0x00000001,
        PROCESS_VM_READ = 0x00000010,
        PROCESS_QUERY_INFORMATION = 0x00000400,
        PROCESS_SET_INFORMATION = 0x00000200,
        PROCESS_QUERY_LIMITED_INFORMATION = 0x00001000,
        PROCESS_SYNCHRONIZE = 0x00100000,
    }
}
