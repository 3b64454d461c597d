using System.Runtime.CompilerServices;

namespace EvraFen.Core.Abstractions;

/// <summary>
/// One BCD value. Kind is tagged so downstream consumers can dispatch on Integer vs Text
/// without string-matching the element name.
/// </summary>
public sealed record BcdValue(
    BcdValueKind Kind,
    string Text);

/// <summary>Tagged BCD value type.</summary>
public enum BcdValueKind
{
    Boolean,
    /// <summary>
    /// Text still carries the value; Integer marks that it holds a number written as a string.
    /// </summary>
    Integer,
    Text,
}
