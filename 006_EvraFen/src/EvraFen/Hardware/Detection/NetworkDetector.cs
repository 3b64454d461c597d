using System.Net.NetworkInformation;
using EvraFen.Core.Model;
using Microsoft.Win32;

namespace EvraFen.Hardware.Detection;

/// <summary>
/// Classifies the host's network adapters as Wi-Fi, Ethernet or virtual.
/// </summary>
/// <remarks>
/// The connection type comes from <see cref="NetworkInterface.NetworkInterfaceType"/>. Whether the
/// adapter is real hardware comes from the driver's <c>Characteristics</c> in its network class
/// instance: <c>NCF_PHYSICAL</c> is set for an adapter backed by a physical device and clear for a
/// virtual one. The instance's <c>NetCfgInstanceId</c> is what <c>NetworkInterface.Id</c> returns,
/// so the two halves join directly.
/// </remarks>
internal static class NetworkDetector
{
    /// <summary>The network class driver root; instances are numbered from 0000.</summary>
    public const string NetClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";

    /// <summary>
    /// Bit value of NCF_PHYSICAL in the instance's Characteristics; a missing Characteristics reads
    /// as 0, so such an adapter classifies as virtual.
    /// </summary>
    private const int NcfPhysical = 0x00000004;

    /// <summary>
    /// Classifies each adapter that has a network class instance, skipping loopback and tunnel
    /// interfaces.
    /// </summary>
    public static IReadOnlyList<NetAdapterInfo> Detect()
    {
        // Read once up front so every interface is a dictionary lookup rather than a registry walk
        // per adapter.
        var instances = ReadClassInstances();
        var result = new List<NetAdapterInfo>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
            {
                continue;
            }

            // An interface with no class instance has no Characteristics to prove it physical, so
            // it is left out rather than guessed.
            if (!instances.TryGetValue(nic.Id, out var instance))
            {
                continue;
            }

            var physical = (instance.Characteristics & NcfPhysical) != 0;
            // The when guard binds to the whole or-pattern, so all three Ethernet types need the
            // physical bit; a non-physical Wi-Fi or Ethernet adapter falls through to Other.
            var kind = nic.NetworkInterfaceType switch
            {
                NetworkInterfaceType.Wireless80211 when physical => NetAdapterKind.Wifi,
                NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT or
                NetworkInterfaceType.GigabitEthernet when physical => NetAdapterKind.Ethernet,
                _ => NetAdapterKind.Other,
            };

            bool hasGateway;
            // A failed IP-properties query costs only the gateway flag; the adapter is still
            // listed.
            try
            {
                hasGateway = nic.GetIPProperties().GatewayAddresses.Count > 0;
            }
            catch (NetworkInformationException)
            {
                hasGateway = false;
            }

            result.Add(new NetAdapterInfo
            {
                InterfaceGuid = nic.Id,
                Description = nic.Description,
                Kind = kind,
                Up = nic.OperationalStatus == OperationalStatus.Up,
                HasGateway = hasGateway,
                ClassInstance = instance.Instance,
                Keywords = instance.Keywords,
            });
        }

        return result;
    }

    /// <summary>
    /// Walks the network class instances once, collecting each one's interface GUID,
    /// characteristics and advanced-property values.
    /// </summary>
    private static Dictionary<string, ClassInstance> ReadClassInstances()
    {
        // Case-insensitive so the registry GUID and NetworkInterface.Id match even when their
        // letter case differs.
        var result = new Dictionary<string, ClassInstance>(StringComparer.OrdinalIgnoreCase);
        using var registry = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var root = registry.OpenSubKey(NetClassKey);
        if (root is null)
        {
            return result;
        }

        // Only four-digit names such as 0000 are instances; other subkeys under the class, such as
        // Properties, are skipped.
        foreach (var subKeyName in root.GetSubKeyNames().Where(
                     static name => name.Length == 4 && name.All(char.IsAsciiDigit)))
        {
            try
            {
                using var instance = root.OpenSubKey(subKeyName);
                // An instance without a string NetCfgInstanceId cannot be joined to an interface,
                // so it is dropped.
                if (instance?.GetValue("NetCfgInstanceId") is not string guid)
                {
                    continue;
                }

                var characteristics = instance.GetValue("Characteristics") is int value ? value : 0;
                // On a duplicate GUID the later instance overwrites the earlier one.
                result[guid] = new ClassInstance(subKeyName, characteristics, ReadKeywords(instance));
            }
            catch (System.Security.SecurityException)
            {
                // Some class instances cannot be read without elevation; skip them rather
                // than fail the whole pass.
            }
        }

        return result;
    }

    /// <summary>
    /// Reads a class instance's advanced properties: each keyword's current value, its default
    /// and the values its enum lists.
    /// </summary>
    /// <remarks>
    /// The current value lives in the instance key itself; the descriptor, with its default and
    /// its <c>enum</c> subkey, lives under <c>Ndi\params</c>.
    /// </remarks>
    private static Dictionary<string, NetKeywordInfo> ReadKeywords(RegistryKey instance)
    {
        var result = new Dictionary<string, NetKeywordInfo>(StringComparer.OrdinalIgnoreCase);
        using var parameters = instance.OpenSubKey(@"Ndi\params");
        if (parameters is null)
        {
            return result;
        }

        foreach (var keyword in parameters.GetSubKeyNames())
        {
            using var descriptor = parameters.OpenSubKey(keyword);
            using var enumerated = descriptor?.OpenSubKey("enum");
            // Empty value names are dropped, so a key's unnamed default value is never listed as
            // an enum choice.
            var values = enumerated?.GetValueNames().Where(static name => name.Length > 0).ToList()
                         ?? [];
            // Current and default values are stringified whatever their registry type; either is
            // null when absent.
            result[keyword] = new NetKeywordInfo(keyword, instance.GetValue(keyword)?.ToString(),
                descriptor?.GetValue("default")?.ToString(), values);
        }

        return result;
    }

    private sealed record ClassInstance(string Instance, int Characteristics,
        IReadOnlyDictionary<string, NetKeywordInfo> Keywords);
}
