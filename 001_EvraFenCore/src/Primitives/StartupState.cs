/*
 * Holds startup items by location and name with their approval value, in a state compared by list
 * contents.
 */
using EvraFen.Core.Model;

namespace EvraFen.Core.Primitives;

public sealed record StartupEntry(
    StartupLocation Location,
    string Name,
    RegistryValueState Approved);

public sealed record StartupState(
    IReadOnlyList<StartupEntry> Entries) : PrimitiveState
{
    /// <summary>
    /// Compares the entries element by element and in order.
    /// </summary>
    public bool Equals(StartupState? other) =>
        other is not null && Entries.SequenceEqual(other.Entries);

    public override int GetHashCode() => ListHash.Of(Entries);
}
