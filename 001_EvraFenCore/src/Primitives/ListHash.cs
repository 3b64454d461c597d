/*
 * Folds the items into one hash with HashCode, in enumeration order, so reordering a sequence
 * usually changes the result.
 */
namespace EvraFen.Core.Primitives;

internal static class ListHash
{
    public static int Of<T>(System.Collections.Generic.IEnumerable<T> items)
    {
        var hash = new HashCode();
        foreach (var item in items)
        {
            hash.Add(item);
        }
        return hash.ToHashCode();
    }
}
