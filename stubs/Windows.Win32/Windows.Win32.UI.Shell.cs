/*
 * Stands in for the CsWin32-generated interop of Windows.Win32.UI.Shell: SHEmptyRecycleBin and its
 * flags, as in shellapi.h.
 */
#pragma warning disable CS0649 // fields are written by native code
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32
{
    internal static partial class PInvoke
    {
        [DllImport("SHELL32.dll", EntryPoint = "SHEmptyRecycleBinW", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern HRESULT SHEmptyRecycleBin(HWND hwnd, PCWSTR pszRootPath, uint dwFlags);

        /// <summary>A null root path empties the recycle bins of all drives.</summary>
        internal static unsafe HRESULT SHEmptyRecycleBin(HWND hwnd, string? pszRootPath, uint dwFlags)
        {
            fixed (char* rootPath = pszRootPath)
            {
                return SHEmptyRecycleBin(hwnd, (PCWSTR)rootPath, dwFlags);
            }
        }
    }
}

namespace Windows.Win32.UI.Shell
{
    [global::System.Flags]
    internal enum SHEmptyRecycleBinFlags : uint
    {
        SHERB_NOCONFIRMATION = 0x00000001,
        SHERB_NOPROGRESSUI = 0x00000002,
        SHERB_NOSOUND = 0x00000004,
    }
}
