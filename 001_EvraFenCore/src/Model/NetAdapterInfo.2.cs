/*
 * Immutable description of one network adapter; InterfaceGuid and Description must be set when it
 * is created, while the other members fall back to defaults.
 */
using EvraFen.Core.Common;

namespace EvraFen.Core.Model;

public sealed record NetAdapterInfo
{
    public required string InterfaceGuid { get; init; }

    public required string Description { get; init; }

    public NetAdapterKind Kind { get; init; }

    public bool Up { get; init; }

    public bool HasGateway { get; init; }

    public string ClassInstance { get; init; } = string.Empty;

    /// <summary>
    /// Starts as an empty dictionary, so lookups work when no keywords are given.
    /// </summary>
    public IReadOnlyDictionary<string, NetKeywordInfo> Keywords { get; init; } = new Dictionary<string, NetKeywordInfo>();
}
