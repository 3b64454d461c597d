/*
 * Stands in for the CsWin32-generated interop of Windows.Win32.System.SystemInformation: the
 * MEMORYSTATUSEX layout of GlobalMemoryStatusEx (whose P/Invoke declaration stands in the hardware
 * part's PInvoke file) and GetTickCount64, as in sysinfoapi.h.
 */
#pragma warning disable CS0649 // fields are written by native code
using System.Runtime.InteropServices;

namespace Windows.Win32
{
    internal static partial class PInvoke
    {
        /// <summary>Milliseconds since the system started.</summary>
        [DllImport("KERNEL32.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern ulong GetTickCount64();
    }
}

namespace Windows.Win32.System.SystemInformation
{
    /// <summary>dwLength must hold the struct size (64 bytes) before the call.</summary>
    internal struct MEMORYSTATUSEX
    {
        internal uint dwLength;
        internal uint dwMemoryLoad;
        internal ulong ullTotalPhys;
        internal ulong ullAvailPhys;
        internal ulong ullTotalPageFile;
        internal ulong ullAvailPageFile;
        internal ulong ullTotalVirtual;
        internal ulong ullAvailVirtual;
        internal ulong ullAvailExtendedVirtual;
    }
}
