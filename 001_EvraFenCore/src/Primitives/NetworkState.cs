/*
 * Holds per-interface network property and DNS records, each wrapped in a state whose equality
 * checks its list element by element, in order.
 */
namespace EvraFen.Core.Primitives;

public sealed record NetPropertyEntry(
    string InterfaceGuid,
    string ClassInstance,
    string? Value,
    string? Default)
{
    /// <summary>
    /// Falls back to Default only when Value is null; for example, Value null and Default "1" gives
    /// "1".
    /// </summary>
    public string? Effective => Value ?? Default;
}

public sealed record NetPropertyState(
    IReadOnlyList<NetPropertyEntry> Entries) : PrimitiveState
{
    public bool Equals(NetPropertyState? other) =>
        other is not null && Entries.SequenceEqual(other.Entries);

    public override int GetHashCode() => ListHash.Of(Entries);
}

public sealed record DnsEntry(
    string InterfaceGuid,
    string IPv4,
    string IPv6);

public sealed record DnsState(
    IReadOnlyList<DnsEntry> Entries) : PrimitiveState
{
    public bool Equals(DnsState? other) =>
        other is not null && Entries.SequenceEqual(other.Entries);

    public override int GetHashCode() => ListHash.Of(Entries);
}
