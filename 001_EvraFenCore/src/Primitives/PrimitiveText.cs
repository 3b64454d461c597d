namespace EvraFen.Core.Primitives;

/// <summary>Primitive-level constants.</summary>
internal static class PrimitiveText
{
    /// <summary>Typed snapshot value of a target that is absent (<c>(absent)</c>).</summary>
    public const string Absent = "(absent)";
}
