/*
 * Stands in for the CsWin32-generated interop of Windows.Win32.System.RemoteDesktop: the console
 * session id and the session user and domain names through wtsapi32, as in wtsapi32.h.
 */
#pragma warning disable CS0649 // fields are written by native code
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.RemoteDesktop;

namespace Windows.Win32
{
    internal static partial class PInvoke
    {
        /// <summary>0xFFFFFFFF when no session is attached to the physical console.</summary>
        [DllImport("KERNEL32.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>The buffer is allocated by the call and released with WTSFreeMemory.</summary>
        [DllImport("WTSAPI32.dll", EntryPoint = "WTSQuerySessionInformationW", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe BOOL WTSQuerySessionInformation(HANDLE hServer, uint SessionId, WTS_INFO_CLASS WTSInfoClass, PWSTR* ppBuffer, uint* pBytesReturned);

        [DllImport("WTSAPI32.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe void WTSFreeMemory(void* pMemory);
    }
}

namespace Windows.Win32.System.RemoteDesktop
{
    internal enum WTS_INFO_CLASS
    {
        WTSInitialProgram = 0,
        WTSApplicationName = 1,
        WTSWorkingDirectory = 2,
        WTSOEMId = 3,
        WTSSessionId = 4,
        WTSUserName = 5,
        WTSWinStationName = 6,
        WTSDomainName = 7,
        WTSConnectState = 8,
        WTSClientBuildNumber = 9,
        WTSClientName = 10,
    }
}
