/*
 * Stands in for the CsWin32-generated interop of Windows.Win32.Graphics.Gdi: the display device and
 * mode structs (DISPLAY_DEVICEW, DEVMODEW), their flags and mode selectors, and
 * ChangeDisplaySettingsEx, as in wingdi.h and winuser.h. EnumDisplayDevices and
 * EnumDisplaySettingsEx are declared in the hardware part's PInvoke file.
 */
#pragma warning disable CS0649 // fields are written by native code
using System;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;

namespace Windows.Win32
{
    internal static partial class PInvoke
    {
        /// <summary>
        /// CDS_TEST only asks the driver whether the mode would be accepted; CDS_UPDATEREGISTRY
        /// applies it and stores it for the user.
        /// </summary>
        [DllImport("USER32.dll", EntryPoint = "ChangeDisplaySettingsExW", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe DISP_CHANGE ChangeDisplaySettingsEx(PCWSTR lpszDeviceName, [Optional] DEVMODEW* lpDevMode, HWND hwnd, CDS_TYPE dwflags, [Optional] void* lParam);
    }
}

namespace Windows.Win32.Graphics.Gdi
{
    [Flags]
    internal enum DISPLAY_DEVICE_STATE_FLAGS : uint
    {
        DISPLAY_DEVICE_ACTIVE = 0x00000001,
        DISPLAY_DEVICE_ATTACHED_TO_DESKTOP = 0x00000001,
        DISPLAY_DEVICE_MULTI_DRIVER = 0x00000002,
        DISPLAY_DEVICE_PRIMARY_DEVICE = 0x00000004,
        DISPLAY_DEVICE_MIRRORING_DRIVER = 0x00000008,
        DISPLAY_DEVICE_VGA_COMPATIBLE = 0x00000010,
        DISPLAY_DEVICE_REMOVABLE = 0x00000020,
        DISPLAY_DEVICE_ACC_DRIVER = 0x00000040,
        DISPLAY_DEVICE_TS_COMPATIBLE = 0x00200000,
        DISPLAY_DEVICE_UNSAFE_MODES_ON = 0x00080000,
        DISPLAY_DEVICE_RDPUDD = 0x01000000,
        DISPLAY_DEVICE_DISCONNECT = 0x02000000,
        DISPLAY_DEVICE_REMOTE = 0x04000000,
        DISPLAY_DEVICE_MODESPRUNED = 0x08000000,
    }

    /// <summary>cb must hold the struct size (840 bytes) before the call.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DISPLAY_DEVICEW
    {
        internal uint cb;
        internal __char_32 DeviceName;
        internal __char_128 DeviceString;
        internal DISPLAY_DEVICE_STATE_FLAGS StateFlags;
        internal __char_128 DeviceID;
        internal __char_128 DeviceKey;
    }

    [Flags]
    internal enum DEVMODE_FIELD_FLAGS : uint
    {
        DM_ORIENTATION = 0x00000001,
        DM_PAPERSIZE = 0x00000002,
        DM_PAPERLENGTH = 0x00000004,
        DM_PAPERWIDTH = 0x00000008,
        DM_SCALE = 0x00000010,
        DM_POSITION = 0x00000020,
        DM_NUP = 0x00000040,
        DM_DISPLAYORIENTATION = 0x00000080,
        DM_COPIES = 0x00000100,
        DM_DEFAULTSOURCE = 0x00000200,
        DM_PRINTQUALITY = 0x00000400,
        DM_COLOR = 0x00000800,
        DM_DUPLEX = 0x00001000,
        DM_YRESOLUTION = 0x00002000,
        DM_TTOPTION = 0x00004000,
        DM_COLLATE = 0x00008000,
        DM_FORMNAME = 0x00010000,
        DM_LOGPIXELS = 0x00020000,
        DM_BITSPERPEL = 0x00040000,
        DM_PELSWIDTH = 0x00080000,
        DM_PELSHEIGHT = 0x00100000,
        DM_DISPLAYFLAGS = 0x00200000,
        DM_DISPLAYFREQUENCY = 0x00400000,
        DM_ICMMETHOD = 0x00800000,
        DM_ICMINTENT = 0x01000000,
        DM_MEDIATYPE = 0x02000000,
        DM_DITHERTYPE = 0x04000000,
        DM_PANNINGWIDTH = 0x08000000,
        DM_PANNINGHEIGHT = 0x10000000,
        DM_DISPLAYFIXEDOUTPUT = 0x20000000,
    }

    internal struct POINTL
    {
        internal int x;
        internal int y;
    }

    /// <summary>
    /// dmSize must hold the struct size (220 bytes) before the call; dmFields names the members
    /// a change applies. Anonymous2.dmDisplayFlags carries DM_INTERLACED (0x2).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DEVMODEW
    {
        internal __char_32 dmDeviceName;
        internal ushort dmSpecVersion;
        internal ushort dmDriverVersion;
        internal ushort dmSize;
        internal ushort dmDriverExtra;
        internal DEVMODE_FIELD_FLAGS dmFields;
        internal _Anonymous1_e__Union Anonymous1;
        internal short dmColor;
        internal short dmDuplex;
        internal short dmYResolution;
        internal short dmTTOption;
        internal short dmCollate;
        internal __char_32 dmFormName;
        internal ushort dmLogPixels;
        internal uint dmBitsPerPel;
        internal uint dmPelsWidth;
        internal uint dmPelsHeight;
        internal _Anonymous2_e__Union Anonymous2;
        internal uint dmDisplayFrequency;
        internal uint dmICMMethod;
        internal uint dmICMIntent;
        internal uint dmMediaType;
        internal uint dmDitherType;
        internal uint dmReserved1;
        internal uint dmReserved2;
        internal uint dmPanningWidth;
        internal uint dmPanningHeight;

        /// <summary>Printer fields or display position and orientation, overlapping.</summary>
        [StructLayout(LayoutKind.Explicit)]
        internal struct _Anonymous1_e__Union
        {
            [FieldOffset(0)]
            internal _Anonymous1_e__Struct Anonymous1;
            [FieldOffset(0)]
            internal _Anonymous2_e__Struct Anonymous2;

            internal struct _Anonymous1_e__Struct
            {
                internal short dmOrientation;
                internal short dmPaperSize;
                internal short dmPaperLength;
                internal short dmPaperWidth;
                internal short dmScale;
                internal short dmCopies;
                internal short dmDefaultSource;
                internal short dmPrintQuality;
            }

            internal struct _Anonymous2_e__Struct
            {
                internal POINTL dmPosition;
                internal uint dmDisplayOrientation;
                internal uint dmDisplayFixedOutput;
            }
        }

        [StructLayout(LayoutKind.Explicit)]
        internal struct _Anonymous2_e__Union
        {
            [FieldOffset(0)]
            internal uint dmDisplayFlags;
            [FieldOffset(0)]
            internal uint dmNup;
        }
    }

    /// <summary>A mode index counts up from 0; the two named values select the current or stored mode.</summary>
    internal enum ENUM_DISPLAY_SETTINGS_MODE : uint
    {
        ENUM_CURRENT_SETTINGS = 0xFFFFFFFF,
        ENUM_REGISTRY_SETTINGS = 0xFFFFFFFE,
    }

    [Flags]
    internal enum ENUM_DISPLAY_SETTINGS_FLAGS : uint
    {
        EDS_RAWMODE = 0x00000002,
        EDS_ROTATEDMODE = 0x00000004,
    }

    [Flags]
    internal enum CDS_TYPE : uint
    {
        CDS_FULLSCREEN = 0x00000004,
        CDS_GLOBAL = 0x00000008,
        CDS_NORESET = 0x10000000,
        CDS_RESET = 0x40000000,
        CDS_SET_PRIMARY = 0x00000010,
        CDS_TEST = 0x00000002,
        CDS_UPDATEREGISTRY = 0x00000001,
        CDS_VIDEOPARAMETERS = 0x00000020,
        CDS_ENABLE_UNSAFE_MODES = 0x00000100,
        CDS_DISABLE_UNSAFE_MODES = 0x00000200,
    }

    internal enum DISP_CHANGE
    {
        DISP_CHANGE_SUCCESSFUL = 0,
        DISP_CHANGE_RESTART = 1,
        DISP_CHANGE_FAILED = -1,
        DISP_CHANGE_BADMODE = -2,
        DISP_CHANGE_NOTUPDATED = -3,
        DISP_CHANGE_BADFLAGS = -4,
        DISP_CHANGE_BADPARAM = -5,
        DISP_CHANGE_BADDUALVIEW = -6,
    }
}
