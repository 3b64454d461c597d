/*
 * Stands in for the CsWin32-generated interop of Windows.Win32.NetworkManagement.IpHelper:
 * SetInterfaceDnsSettings (Windows 10 build 19041 and later) and DNS_INTERFACE_SETTINGS, as in
 * netioapi.h.
 */
#pragma warning disable CS0649 // fields are written by native code
using System;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.NetworkManagement.IpHelper;

namespace Windows.Win32
{
    internal static partial class PInvoke
    {
        [DllImport("IPHLPAPI.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe WIN32_ERROR SetInterfaceDnsSettings(Guid Interface, DNS_INTERFACE_SETTINGS* Settings);
    }
}

namespace Windows.Win32.NetworkManagement.IpHelper
{
    /// <summary>Flags names the members that are set; NameServer is a comma- or space-separated list.</summary>
    internal struct DNS_INTERFACE_SETTINGS
    {
        internal uint Version;
        internal ulong Flags;
        internal PWSTR Domain;
        internal PWSTR NameServer;
        internal PWSTR SearchList;
        internal uint RegistrationEnabled;
        internal uint RegisterAdapterName;
        internal uint EnableLLMNR;
        internal uint QueryAdapterName;
        internal PWSTR ProfileNameServer;
    }
}
