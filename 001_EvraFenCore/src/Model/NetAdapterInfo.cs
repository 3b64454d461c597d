using System.Collections.Generic;

namespace EvraFen.Core.Model;

/// <summary>Kind of network adapter detected via the network class registry.</summary>
public enum NetAdapterKind { Ethernet, Wifi, Other }

/// <summary>Snapshot of one advanced NDIS keyword: the chip default and the currently applied value.</summary>
/// <param name="Keyword">The NDIS advanced keyword name (e.g. <c>*InterruptModeration</c>).</param>
/// <param name="CurrentValue">The currently applied value as the enum display string (e.g. <c>Enabled</c>), lower-cased for stable comparisons.</param>
/// <param name="DefaultValue">The chip manufacturer default display string for the keyword (best-effort; falls back to <paramref name="CurrentValue"/> when the registry does not expose it).</param>
/// <param name="ValidValues">The valid registry value display strings for this keyword, lower-cased (for enum/flag keywords this is the full set of symbolic names; for range/edit keywords it may be a single min/max range entry).</param>
public sealed record NetKeywordInfo(
    string Keyword,
    string CurrentValue,
    string DefaultValue,
    IReadOnlyList<string> ValidValues);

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
