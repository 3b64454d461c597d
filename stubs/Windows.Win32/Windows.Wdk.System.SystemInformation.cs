/*
 * Stands in for the CsWin32-generated interop of Windows.Wdk.System.SystemInformation and the
 * Windows.Wdk PInvoke class: NtQuerySystemInformation of ntdll and its documented information
 * classes, as in winternl.h. Callers cast other class numbers from int where they need them.
 */
#pragma warning disable CS0649 // fields are written by native code
using System.Runtime.InteropServices;
using Windows.Wdk.System.SystemInformation;
using Windows.Win32.Foundation;

namespace Windows.Wdk
{
    internal static partial class PInvoke
    {
        /// <summary>
        /// A negative status is an error; 0xC0000004 (STATUS_INFO_LENGTH_MISMATCH) means the buffer
        /// was too small, with the size needed in ReturnLength.
        /// </summary>
        [DllImport("ntdll.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe NTSTATUS NtQuerySystemInformation(SYSTEM_INFORMATION_CLASS SystemInformationClass, void* SystemInformation, uint SystemInformationLength, uint* ReturnLength);
    }
}

namespace Windows.Wdk.System.SystemInformation
{
    internal enum SYSTEM_INFORMATION_CLASS
    {
        SystemBasicInformation = 0,
        SystemPerformanceInformation = 2,
        SystemTimeOfDayInformation = 3,
        SystemProcessInformation = 5,
        SystemProcessorPerformanceInformation = 8,
        SystemInterruptInformation = 23,
        SystemExceptionInformation = 33,
        SystemRegistryQuotaInformation = 37,
        SystemLookasideInformation = 45,
        SystemCodeIntegrityInformation = 103,
        SystemPolicyInformation = 134,
    }
}
