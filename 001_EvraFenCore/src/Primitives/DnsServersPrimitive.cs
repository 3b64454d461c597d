/*
 * Reads and writes the DNS servers of a fixed list of interfaces through the DNS settings service,
 * reporting them as one DnsState with one entry per interface. Read builds from that list, and
 * Apply and Restore walk the entries of the state they are given. Both end with a fresh Read, so
 * the caller gets the state actually on the system.
 */
using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using EvraFen.Shared.Guardrails;

namespace EvraFen.Core.Primitives;

/// <summary>
/// One DNS provider across every physical adapter. The target interfaces are captured when the
/// action is bound (the "cached target set"): a state restored later writes the same interfaces
/// even if an adapter has since appeared or disappeared. The provider is looked up by name among
/// the known providers.
/// </summary>
internal sealed class DnsServersPrimitive(
    DnsServersAction action,
    IDnsSettings dns,
    INetAdapterSettings adapters,
    string? provider,
    IReadOnlyList<string>? boundInterfaces = null) : IActionPrimitive
{
    /// <summary>
    /// Only Ethernet and Wi-Fi adapters are kept from discovery. A bound list is used exactly as
    /// given, without filtering, even when it is empty.
    /// </summary>
    private readonly IReadOnlyList<string> _interfaces = boundInterfaces ?? adapters.PhysicalAdapters()
        .Where(a => a.Kind is NetAdapterKind.Ethernet or NetAdapterKind.Wifi)
        .Select(a => a.InterfaceGuid).ToList();

    /// <summary>
    /// An unknown provider name yields null here instead of throwing. Unavailable reports it,
    /// IsSatisfied is then false, and Apply throws.
    /// </summary>
    private readonly DnsServers? _desired = provider is null
        ? null
        : DnsProviders.All.TryGetValue(provider, out DnsServers? chosen) ? chosen : null;

    public ActionDefinition Definition => action;

    public string Target => "dns:active";

    /// <summary>
    /// No provider and no bound list gives ParameterRequired, and a provider outside the catalog
    /// gives ParameterInvalid. A rebound instance has a bound list and no provider, so it stays
    /// available and can restore.
    /// </summary>
    public Reason? Unavailable { get; } = provider is null && boundInterfaces is null
        ? new Reason(ReasonCode.ParameterRequired, action.ProviderParameter!)
        : provider is not null && !DnsProviders.All.ContainsKey(provider)
            ? new Reason(ReasonCode.ParameterInvalid, action.ProviderParameter!, provider)
            : null;

    public GuardRequest GuardRequest { get; } = new(GuardTargetKind.Dns, "active");

    public PrimitiveState Read() => new DnsState([.. _interfaces.Select(i =>
    {
        DnsServers servers = dns.Read(i);
        return new DnsEntry(i, servers.IPv4, servers.IPv6);
    })]);

    /// <summary>
    /// With no interfaces the state has no entries, so apply is refused and IsTargetGone reports
    /// the target gone; the two results are always opposite.
    /// </summary>
    public bool CanApply(PrimitiveState current) => ((DnsState)current).Entries.Count > 0;

    public bool IsTargetGone(PrimitiveState current) => ((DnsState)current).Entries.Count == 0;

    /// <summary>
    /// All() is true on an empty entry list, so an empty state alone does not fail this check;
    /// CanApply is what refuses that case.
    /// </summary>
    public bool IsSatisfied(PrimitiveState current) => _desired is not null &&
        ((DnsState)current).Entries.All(e => e.IPv4 == _desired.IPv4 && e.IPv6 == _desired.IPv6);

    public bool Matches(PrimitiveState a, PrimitiveState b) =>
        ((DnsState)a).Equals((DnsState)b);

    public PrimitiveState Apply(PrimitiveState current)
    {
        DnsServers desired = _desired ?? throw new System.InvalidOperationException("No DNS provider chosen.");
        foreach (DnsEntry entry in ((DnsState)current).Entries)
            dns.Write(entry.InterfaceGuid, desired);
        return Read();
    }

    public PrimitiveState Restore(PrimitiveState snapshot, PrimitiveState applied)
    {
        foreach (DnsEntry entry in ((DnsState)snapshot).Entries)
        {
            DnsServers servers = new(entry.IPv4, entry.IPv6);
            // Interfaces whose current servers compare equal to the snapshot are skipped, so a
            // restore on an unchanged interface writes nothing.
            if (dns.Read(entry.InterfaceGuid) != servers)
                dns.Write(entry.InterfaceGuid, servers);
        }

        return Read();
    }

    public string Describe(PrimitiveState state) => string.Join("; ",
        ((DnsState)state).Entries.Select(e => Servers(e.IPv4, e.IPv6)));

    public string DescribeDesired() => _desired is null ? "?" : Servers(_desired.IPv4, _desired.IPv6);

    /// <summary>
    /// An empty string means automatic: a set IPv4 with an empty IPv6 gives "IPv4 &lt;ipv4&gt; /
    /// IPv6 auto".
    /// </summary>
    private static string Servers(string ipv4, string ipv6) =>
        $"IPv4 {(ipv4.Length == 0 ? "auto" : ipv4)} / IPv6 {(ipv6.Length == 0 ? "auto" : ipv6)}";
}
