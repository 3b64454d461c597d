/*
 * Stands in for the CsWin32-generated interop of Windows.Win32.System.WindowsProgramming: the
 * documented SYSTEM_PROCESS_INFORMATION record of winternl.h that NtQuerySystemInformation returns
 * for SystemProcessInformation. Fields the header keeps reserved stay reserved here; callers that
 * need them read them at their fixed offsets.
 */
#pragma warning disable CS0649 // fields are written by native code
using System.Runtime.CompilerServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.System.WindowsProgramming
{
    /// <summary>One record per process, chained by NextEntryOffset (zero on the last).</summary>
    internal unsafe struct SYSTEM_PROCESS_INFORMATION
    {
        internal uint NextEntryOffset;
        internal uint NumberOfThreads;
        internal _Reserved1_e__FixedBuffer Reserved1;
        internal UNICODE_STRING ImageName;
        internal int BasePriority;
        internal HANDLE UniqueProcessId;
        internal void* Reserved2;
        internal uint HandleCount;
        internal uint SessionId;
        internal void* Reserved3;
        internal nuint PeakVirtualSize;
        internal nuint VirtualSize;
        internal uint Reserved4;
        internal nuint PeakWorkingSetSize;
        internal nuint WorkingSetSize;
        internal void* Reserved5;
        internal nuint QuotaPagedPoolUsage;
        internal void* Reserved6;
        internal nuint QuotaNonPagedPoolUsage;
        internal nuint PagefileUsage;
        internal nuint PeakPagefileUsage;
        internal nuint PrivatePageCount;
        internal _Reserved7_e__FixedBuffer Reserved7;

        [InlineArray(48)]
        internal struct _Reserved1_e__FixedBuffer
        {
            private byte _0;
        }

        [InlineArray(6)]
        internal struct _Reserved7_e__FixedBuffer
        {
            private long _0;
        }
    }
}
