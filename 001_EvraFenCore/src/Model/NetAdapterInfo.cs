using System.Collections.Generic;

namespace EvraFen.Core.Model;

/// <summary>Snapshot of one network adapter's identity and its advanced NDIS keywords.</summary>
public sealed record NetAdapterInfo
{
    /// <summary>The NIC interface GUID (<c>{...}</c>-braced, as it appears in <c>HKLM\SYSTEM\CurrentControlSet\Control\Network\{4d36e972-e325-11ce-bfc1-08002be10318}</c> as a subkey name); the stable PnP bridge to WMI/NetAdapter.</summary>
    public required string InterfaceGuid { get; init; }

    /// <summary>The adapter's friendly description (e.g. <c>Intel(R) Ethernet I226-V</c>).</summary>
    public required string Description { get; init; }

    /// <summary>The adapter kind, derived from <c>*MediaType</c>/<c>*PhysicalMediaType</c> or a substring match against the description.</summary>
    public NetAdapterKind Kind { get; init; }

    /// <summary>Whether the adapter is currently up (operational).</summary>
    public bool Up { get; init; }

    /// <summary>Whether the adapter has a default gateway configured.</summary>
    public bool HasGateway { get; init; }

    /// <summary>The NDIS class driver instance path (e.g. <c>PCI\VEN_8086&amp;DEV_125B...</c>); used to locate DriverDesc for dedupe.</summary>
    public string? ClassInstance { get; init; }

    /// <summary>The advanced NDIS keywords keyed by the keyword name (e.g. <c>*FlowControl</c>, <c>*RSC</c>, <c>*WOL</c>, <c>*EEE</c>, <c>*SelectiveSuspend</c>).</summary>
    public IReadOnlyDictionary<string, NetKeywordInfo> Keywords { get; init; } = new Dictionary<string, NetKeywordInfo>();
}
