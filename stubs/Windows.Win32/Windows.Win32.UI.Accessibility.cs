/*
 * Stands in for the CsWin32-generated interop of Windows.Win32.UI.Accessibility: the StickyKeys,
 * FilterKeys and ToggleKeys structs read and written through SystemParametersInfo, as in
 * winuser.h.
 */
#pragma warning disable CS0649 // fields are written by native code
namespace Windows.Win32.UI.Accessibility
{
    [global::System.Flags]
    internal enum STICKYKEYS_FLAGS : uint
    {
        SKF_STICKYKEYSON = 0x00000001,
        SKF_AVAILABLE = 0x00000002,
        SKF_HOTKEYACTIVE = 0x00000004,
        SKF_CONFIRMHOTKEY = 0x00000008,
        SKF_HOTKEYSOUND = 0x00000010,
        SKF_INDICATOR = 0x00000020,
        SKF_AUDIBLEFEEDBACK = 0x00000040,
        SKF_TRISTATE = 0x00000080,
        SKF_TWOKEYSOFF = 0x00000100,
        SKF_LALTLATCHED = 0x10000000,
        SKF_LCTLLATCHED = 0x04000000,
        SKF_LSHIFTLATCHED = 0x01000000,
        SKF_RALTLATCHED = 0x20000000,
        SKF_RCTLLATCHED = 0x08000000,
        SKF_RSHIFTLATCHED = 0x02000000,
        SKF_LWINLATCHED = 0x40000000,
        SKF_RWINLATCHED = 0x80000000,
        SKF_LALTLOCKED = 0x00100000,
        SKF_LCTLLOCKED = 0x00040000,
        SKF_LSHIFTLOCKED = 0x00010000,
        SKF_RALTLOCKED = 0x00200000,
        SKF_RCTLLOCKED = 0x00080000,
        SKF_RSHIFTLOCKED = 0x00020000,
        SKF_LWINLOCKED = 0x00400000,
        SKF_RWINLOCKED = 0x00800000,
    }

    /// <summary>cbSize must hold the struct size before SPI_GETSTICKYKEYS.</summary>
    internal struct STICKYKEYS
    {
        internal uint cbSize;
        internal STICKYKEYS_FLAGS dwFlags;
    }

    /// <summary>dwFlags carries the FKF_* bits; the timings are in milliseconds.</summary>
    internal struct FILTERKEYS
    {
        internal uint cbSize;
        internal uint dwFlags;
        internal uint iWaitMSec;
        internal uint iDelayMSec;
        internal uint iRepeatMSec;
        internal uint iBounceMSec;
    }

    /// <summary>dwFlags carries the TKF_* bits.</summary>
    internal struct TOGGLEKEYS
    {
        internal uint cbSize;
        internal uint dwFlags;
    }
}
