/*
 * Stands in for the CsWin32-generated interop of Windows.Win32.System.Time: TIME_ZONE_INFORMATION,
 * which the ETW log file header embeds, with the layout of timezoneapi.h (172 bytes).
 */
#pragma warning disable CS0649 // fields are written by native code
using Windows.Win32.Foundation;

namespace Windows.Win32.System.Time
{
    internal struct TIME_ZONE_INFORMATION
    {
        internal int Bias;
        internal __char_32 StandardName;
        internal SYSTEMTIME StandardDate;
        internal int StandardBias;
        internal __char_32 DaylightName;
        internal SYSTEMTIME DaylightDate;
        internal int DaylightBias;
    }
}
