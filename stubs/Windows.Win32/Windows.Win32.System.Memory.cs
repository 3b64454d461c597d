/*
 * Stands in for the CsWin32-generated interop of Windows.Win32.System.Memory: LocalFree, which
 * releases the blocks that the power scheme calls allocate for the GUIDs they return.
 */
#pragma warning disable CS0649 // fields are written by native code
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32
{
    internal static partial class PInvoke
    {
        /// <summary>Returns a null HLOCAL on success, the block itself on failure.</summary>
        [DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern HLOCAL LocalFree(HLOCAL hMem);
    }
}
