/*
 * Stands in for the CsWin32-generated interop of Windows.Win32.System.IO: DeviceIoControl, which
 * sends the storage and file system control codes of Windows.Win32.System.Ioctl, as in ioapiset.h.
 */
#pragma warning disable CS0649 // fields are written by native code
using System.Runtime.InteropServices;
using System.Threading;
using Windows.Win32.Foundation;

namespace Windows.Win32
{
    internal static partial class PInvoke
    {
        [DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe BOOL DeviceIoControl(HANDLE hDevice, uint dwIoControlCode, [Optional] void* lpInBuffer, uint nInBufferSize, [Optional] void* lpOutBuffer, uint nOutBufferSize, [Optional] uint* lpBytesReturned, [Optional] NativeOverlapped* lpOverlapped);
    }
}
