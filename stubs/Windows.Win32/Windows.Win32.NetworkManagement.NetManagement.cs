/*
 * Stands in for the CsWin32-generated interop of Windows.Win32.NetworkManagement.NetManagement: the
 * join status that NetGetJoinInformation reports (its P/Invoke declaration stands in the hardware
 * part's PInvoke file), as in lmjoin.h.
 */
#pragma warning disable CS0649 // fields are written by native code
namespace Windows.Win32.NetworkManagement.NetManagement
{
    internal enum NETSETUP_JOIN_STATUS
    {
        NetSetupUnknownStatus = 0,
        NetSetupUnjoined = 1,
        NetSetupWorkgroupName = 2,
        NetSetupDomainName = 3,
    }
}
