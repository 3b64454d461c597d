/*
 * Stands in for the CsWin32-generated interop of Windows.Win32.UI.WindowsAndMessaging:
 * SystemParametersInfo with the actions and update flags the code uses, and ANIMATIONINFO, as in
 * winuser.h.
 */
#pragma warning disable CS0649 // fields are written by native code
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Windows.Win32
{
    internal static partial class PInvoke
    {
        /// <summary>
        /// Get actions write through pvParam; the boolean set actions take the value in pvParam
        /// itself, the struct ones a pointer with its size in uiParam.
        /// </summary>
        [DllImport("USER32.dll", EntryPoint = "SystemParametersInfoW", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe BOOL SystemParametersInfo(SYSTEM_PARAMETERS_INFO_ACTION uiAction, uint uiParam, [Optional] void* pvParam, SYSTEM_PARAMETERS_INFO_UPDATE_FLAGS fWinIni);
    }
}

namespace Windows.Win32.UI.WindowsAndMessaging
{
    internal enum SYSTEM_PARAMETERS_INFO_ACTION : uint
    {
        SPI_GETMOUSE = 0x0003,
        SPI_SETMOUSE = 0x0004,
        SPI_GETFILTERKEYS = 0x0032,
        SPI_SETFILTERKEYS = 0x0033,
        SPI_GETTOGGLEKEYS = 0x0034,
        SPI_SETTOGGLEKEYS = 0x0035,
        SPI_GETSTICKYKEYS = 0x003A,
        SPI_SETSTICKYKEYS = 0x003B,
        SPI_GETANIMATION = 0x0048,
        SPI_SETANIMATION = 0x0049,
        SPI_GETMENUSHOWDELAY = 0x006A,
        SPI_SETMENUSHOWDELAY = 0x006B,
        SPI_GETMENUANIMATION = 0x1002,
        SPI_SETMENUANIMATION = 0x1003,
        SPI_GETCOMBOBOXANIMATION = 0x1004,
        SPI_SETCOMBOBOXANIMATION = 0x1005,
        SPI_GETLISTBOXSMOOTHSCROLLING = 0x1006,
        SPI_SETLISTBOXSMOOTHSCROLLING = 0x1007,
        SPI_GETTOOLTIPANIMATION = 0x1016,
        SPI_SETTOOLTIPANIMATION = 0x1017,
        SPI_GETCURSORSHADOW = 0x101A,
        SPI_SETCURSORSHADOW = 0x101B,
        SPI_GETDROPSHADOW = 0x1024,
        SPI_SETDROPSHADOW = 0x1025,
        SPI_GETCLIENTAREAANIMATION = 0x1042,
        SPI_SETCLIENTAREAANIMATION = 0x1043,
    }

    [global::System.Flags]
    internal enum SYSTEM_PARAMETERS_INFO_UPDATE_FLAGS : uint
    {
        SPIF_UPDATEINIFILE = 0x00000001,
        SPIF_SENDCHANGE = 0x00000002,
        SPIF_SENDWININICHANGE = 0x00000002,
    }

    /// <summary>cbSize must hold the struct size; iMinAnimate nonzero enables minimize/restore animation.</summary>
    internal struct ANIMATIONINFO
    {
        internal uint cbSize;
        internal int iMinAnimate;
    }
}
