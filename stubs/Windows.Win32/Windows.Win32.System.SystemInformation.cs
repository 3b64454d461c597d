/*
 * Stands in for the CsWin32-generated interop of Windows.Win32.System.SystemInformation: the
 * MEMORYSTATUSEX layout of GlobalMemoryStatusEx (whose P/Invoke declaration stands in the hardware
 * part's PInvoke file), GetTickCount64 and GetLogicalProcessorInformationEx with its relationship enum
 * and record head, as in sysinfoapi.h and winnt.h.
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

        /// <summary>Fills Buffer with variable-size records of the asked relationships; with a null
        /// buffer it fails with ERROR_INSUFFICIENT_BUFFER and sets ReturnedLength to the size needed.</summary>
        [DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe Foundation.BOOL GetLogicalProcessorInformationEx(
            System.SystemInformation.LOGICAL_PROCESSOR_RELATIONSHIP RelationshipType,
            System.SystemInformation.SYSTEM_LOGICAL_PROCESSOR_INFORMATION_EX* Buffer, uint* ReturnedLength);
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

    internal enum LOGICAL_PROCESSOR_RELATIONSHIP
    {
        RelationProcessorCore = 0,
        RelationNumaNode = 1,
        RelationCache = 2,
        RelationProcessorPackage = 3,
        RelationGroup = 4,
        RelationProcessorDie = 5,
        RelationNumaNodeEx = 6,
        RelationProcessorModule = 7,
        RelationAll = 0xFFFF,
    }

    /// <summary>The fixed head of each record; the union that follows is read as bytes by the parser.</summary>
    internal struct SYSTEM_LOGICAL_PROCESSOR_INFORMATION_EX
    {
        internal LOGICAL_PROCESSOR_RELATIONSHIP Relationship;
        internal uint Size;
    }
}
