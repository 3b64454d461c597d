/*
 * Reads and sets per-interface DNS servers for IPv4 and IPv6. Reads come from the Tcpip and Tcpip6
 * interface registry keys, and writes go through SetInterfaceDnsSettings. Write reads the current
 * values first and calls the API only for the address family whose normalized list changed.
 */
using EvraFen.Core.Abstractions;
using Microsoft.Win32;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.NetworkManagement.IpHelper;

namespace EvraFen.Core.Windows;

/// <summary>
/// DNS write/read on the Windows configuration store.
/// </summary>
public sealed class WindowsDnsSettings : IDnsSettings
{
    private const string Tcpip4 = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";
    private const string Tcpip6 = @"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters\Interfaces";

    /// <summary>
    /// These are values for DNS_INTERFACE_SETTINGS: version 1 of the struct, and flag bits that
    /// mark the name-server field and the IPv6 family.
    /// </summary>
    private const uint DnsInterfaceSettingsVersion1 = 1;
    private const uint DnsSettingIpv6 = 0x0001;
    private const uint DnsSettingNameServer = 0x0002;

    public DnsServers Read(string interfaceGuid)
    {
        var id = ParseGuid(interfaceGuid);
        return new DnsServers(ReadNameServer(Tcpip4, id), ReadNameServer(Tcpip6, id));
    }

    public void Write(string interfaceGuid, DnsServers servers)
    {
        var id = ParseGuid(interfaceGuid);
        var current = Read(interfaceGuid);

        var v4 = Normalize(servers.IPv4);
        var v6 = Normalize(servers.IPv6);

        if (v4 != current.IPv4) Set(id, v4, ipv6: false);
        if (v6 != current.IPv6) Set(id, v6, ipv6: true);
    }

    /// <summary>
    /// Canonical form of a v4 or v6 DNS pair as stored in the registry: comma-separated, no spaces.
    /// Empty means DHCP-supplied.
    /// </summary>
    internal static string Normalize(string? servers) =>
        string.Join(',', (servers ?? string.Empty)
            .Split([',', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    private static unsafe void Set(Guid id, string nameServer, bool ipv6)
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
            throw new PlatformNotSupportedException("SetInterfaceDnsSettings requires Windows 10 build 19041 or later.");

        // Pinning keeps the string's characters at a fixed address while the native call reads
        // them through PWSTR.
        fixed (char* ns = nameServer)
        {
            var settings = new DNS_INTERFACE_SETTINGS
            {
                Version = DnsInterfaceSettingsVersion1,
                Flags = DnsSettingNameServer | (ipv6 ? DnsSettingIpv6 : 0u),
                NameServer = new PWSTR(ns),
            };

            WIN32_ERROR r = PInvoke.SetInterfaceDnsSettings(id, &settings);
            // Non-success codes surface as a Win32Exception carrying that code.
            if (r != WIN32_ERROR.ERROR_SUCCESS)
                throw new System.ComponentModel.Win32Exception((int)r);
        }
    }

    private static string ReadNameServer(string interfacesKey, Guid id)
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // The interface subkey is named by the GUID in braces format; a missing key or value reads
        // as empty.
        using var key = root.OpenSubKey($@"{interfacesKey}\{id:B}");
        return Normalize(key?.GetValue("NameServer") as string);
    }

    private static Guid ParseGuid(string interfaceGuid) =>
        Guid.TryParse(interfaceGuid, out var g)
            ? g
            : throw new ArgumentException($"Invalid interface GUID '{interfaceGuid}'.", nameof(interfaceGuid));
}
