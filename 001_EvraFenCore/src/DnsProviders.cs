using EvraFen.Core.Abstractions;

namespace EvraFen.Core;

/// <summary>
/// The DNS presets offered for <see cref="DnsAction"/>: IPv4 and IPv6 server
/// lists per provider. "auto" carries empty lists, i.e. the cleared form.
/// </summary>
public static class DnsProviders
{
    /// <summary>
    /// Addresses in each family are joined by commas, primary server first. Lookup is
    /// case-sensitive, so keys must be given in lower case.
    /// </summary>
    public static IReadOnlyDictionary<string, DnsServers> All { get; } = new Dictionary<string, DnsServers>(StringComparer.Ordinal)
    {
        ["cloudflare"] = new("1.1.1.1,1.0.0.1", "2606:4700:4700::1111,2606:4700:4700::1001"),
        ["quad9"] = new("9.9.9.9,149.112.112.112", "2620:fe::fe,2620:fe::9"),
        ["google"] = new("8.8.8.8,8.8.4.4", "2001:4860:4860::8888,2001:4860:4860::8844"),
        ["auto"] = new(string.Empty, string.Empty),
    };
}
