namespace EvraFen.Catalog;

/// <summary>The catalog did not load; the message lists every diagnostic, one per line.</summary>
public sealed class CatalogLoadException(IReadOnlyList<string> diagnostics)
    : Exception("The tweak catalog is invalid:" + Environment.NewLine + string.Join(Environment.NewLine, diagnostics))
{
    public IReadOnlyList<string> Diagnostics { get; } = diagnostics;
}
