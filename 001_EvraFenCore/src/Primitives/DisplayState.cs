/*
 * Holds per-device display mode records and a state that compares its list of them by content.
 */
namespace EvraFen.Core.Primitives;

public sealed record DisplayEntry(
    string DeviceName,
    uint Width,
    uint Height,
    uint BitsPerPixel,
    uint Hz,
    uint MaxHz);

public sealed record DisplayState(
    IReadOnlyList<DisplayEntry> Entries) : PrimitiveState
{
    /// <summary>
    /// The same entries in a different order compare unequal.
    /// </summary>
    public bool Equals(DisplayState? other) =>
        other is not null && Entries.SequenceEqual(other.Entries);

    public override int GetHashCode() => ListHash.Of(Entries);
}
