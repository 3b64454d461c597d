using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;

namespace EvraFen.Core.Engine;

/// <summary>A profile, on disk, as an ORDERED LIST of entries (not an id set).
/// <c>Id</c> and <c>Parameters</c> carve the same seam as <c>TweakSpec</c>: a
/// default is a bare string, a parameterized tweak is an entry with params.</summary>
public sealed record ProfileEntry(
    string Id,
    IReadOnlyDictionary<string, string> Parameters);

/// <summary>A parsed profile file: the catalog it was authored against (so an
/// import can be checked for drift) plus its entries in order.</summary>
public sealed record ProfileFileContent(
    string? Catalog,
    IReadOnlyList<ProfileEntry> Tweaks);

/// <summary>The outcome of resolving a profile file against a catalog: the kept
/// tweaks WITH their per-tweak parameters, and the ids the catalog no longer
/// knows (surfaced to the user rather than silently dropped).</summary>
public sealed record ResolvedProfile(
    IReadOnlyList<TweakDefinition> Tweaks,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Parameters,
    IReadOnlyList<string> UnknownIds);

/// <summary>Thrown when a profile file is malformed.</summary>
public sealed class ProfileFileException : GalrozaEngineException
{
    /// <summary>
    /// Carries only a message; the parse paths below put the specific reason in it.
    /// </summary>
    public ProfileFileException(string message) : base(message) { }
}

/// <summary>Reading and writing the on-disk profile file (format v1).</summary>
public static class ProfileFile
{
    /// <summary>
    /// The only version Parse accepts; a file with any other "format" value is rejected outright
    /// rather than read on a best-effort basis.
    /// </summary>
    public const int Format = 1;

    private static readonly JsonWriterOptions WriterOptions = new()
    {
        Indented = true,
        // Use human-readable names in the file itself, not \u0027 and friends.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Rejects the whole file on the first malformed entry; no partial result is returned. A
    /// missing or non-string "catalog" is not an error and yields null.
    /// </summary>
    public static ProfileFileContent Parse(string json)
    {
        JsonDocument document;
        // JsonDocument.Parse reports bad JSON as JsonException; it is rewrapped so callers only
        // need to catch ProfileFileException.
        try { document = JsonDocument.Parse(json); }
        catch (JsonException e) { throw new ProfileFileException("Not valid JSON: " + e.Message); }

        // The document rents pooled buffers, so it is disposed once every element read from it has
        // been copied into strings.
        using (document)
        {
            var root = document.RootElement;
            // TryGetInt32 fails for 1.5 or values beyond int range, so those count as a wrong
            // format too.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("format", out var fmt)
                || fmt.ValueKind != JsonValueKind.Number
                || !fmt.TryGetInt32(out var version)
                || version != Format)
            {
                throw new ProfileFileException($"Expected \"format\": {Format}.");
            }

            var catalog = root.TryGetProperty("catalog", out var cat)
                          && cat.ValueKind == JsonValueKind.String
                ? cat.GetString() : null;

            if (!root.TryGetProperty("tweaks", out var tweaks) || tweaks.ValueKind != JsonValueKind.Array)
            {
                throw new ProfileFileException("Expected a \"tweaks\" array.");
            }

            var entries = new List<ProfileEntry>();
            foreach (var item in tweaks.EnumerateArray())
            {
                // A whitespace-only id is refused here, so every ProfileEntry built by Parse has a
                // usable id.
                if (item.ValueKind != JsonValueKind.Object
                    || !item.TryGetProperty("id", out var idEl)
                    || idEl.ValueKind != JsonValueKind.String
                    || string.IsNullOrWhiteSpace(idEl.GetString()))
                {
                    throw new ProfileFileException("Each tweak needs a string \"id\".");
                }

                // Duplicates are kept in order here; de-duplication happens in Resolve.
                entries.Add(new ProfileEntry(idEl.GetString()!, ReadParameters(item)));
            }
            return new ProfileFileContent(catalog, entries);
        }
    }

    public static string Serialize(string? catalogVersion, IEnumerable<ProfileEntry> entries)
    {
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer, WriterOptions))
        {
            writer.WriteStartObject();
            writer.WriteNumber("format", Format);
            // A null catalogVersion is written as JSON null, which Parse reads back as null.
            writer.WriteString("catalog", catalogVersion);
            writer.WriteStartArray("tweaks");
            foreach (var entry in entries)
            {
                writer.WriteStartObject();
                writer.WriteString("id", entry.Id);
                // An entry without parameters gets no "params" key at all, matching how
                // ReadParameters treats a missing key as empty.
                if (entry.Parameters.Count > 0)
                {
                    writer.WriteStartObject("params");
                    // Keys are sorted ordinally so the same profile always serializes to the same
                    // text, whatever the dictionary's enumeration order.
                    foreach (var (key, value) in entry.Parameters.OrderBy(p => p.Key, StringComparer.Ordinal))
                    {
                        // Multi-line values become string arrays, the inverse of ReadParameters
                        // joining with '\n'. For example "a\nb" is written as ["a","b"] and read
                        // back as "a\nb".
                        if (value.Contains('\n'))
                        {
                            writer.WriteStartArray(key);
                            foreach (var v in value.Split('\n')) { writer.WriteStringValue(v); }
                            writer.WriteEndArray();
                        }
                        else { writer.WriteString(key, value); }
                    }
                    writer.WriteEndObject();
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        // The writer must be disposed (flushed) before the buffer is read, hence the inner using
        // block ending first.
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>Resolves a parsed file against the catalog: keeps known ids WITH
    /// their params, de-dupes (first occurrence wins), and reports the rest.
    /// Unknown ids are kept separate rather than silently dropped, so the caller
    /// can surface them ("these were auto-removed because ...").</summary>
    public static ResolvedProfile Resolve(ProfileFileContent content, ITweakLookup catalog)
    {
        var kept = new List<TweakDefinition>();
        var parameters = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);
        var unknown = new List<string>();
        foreach (var entry in content.Tweaks)
        {
            var def = catalog.Find(entry.Id);
            if (def is null) { unknown.Add(entry.Id); continue; }
            // First occurrence wins: a later duplicate, and its parameters, are ignored. Contains
            // uses the definition's equality, so two ids that Find maps to one definition also
            // count as duplicates.
            if (kept.Contains(def)) { continue; }
            kept.Add(def);
            // Parameters are keyed by the catalog's id, not the file's id, in case Find matched a
            // differently written id.
            if (entry.Parameters.Count > 0) { parameters[def.Id] = entry.Parameters; }
        }
        return new ResolvedProfile(kept, parameters, unknown);
    }

    private static Dictionary<string, string> ReadParameters(JsonElement item)
    {
        var parameters = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!item.TryGetProperty("params", out var parametersElement)) { return parameters; }
        if (parametersElement.ValueKind != JsonValueKind.Object)
        { throw new ProfileFileException("\"params\" must be an object."); }

        foreach (var param in parametersElement.EnumerateObject())
        {
            // An empty array joins to an empty string. A value that is a string containing '\n'
            // and an array of its lines read back identically.
            var value = param.Value.ValueKind switch
            {
                JsonValueKind.String => param.Value.GetString()!,
                JsonValueKind.Array when param.Value.EnumerateArray()
                         .All(v => v.ValueKind == JsonValueKind.String)
                     => string.Join('\n', param.Value.EnumerateArray().Select(v => v.GetString()!)),
                _ => throw new ProfileFileException(
                    $"Parameter \"{param.Name}\" must be a string or an array of strings."),
            };
            // If a name repeats inside one params object, the last value wins.
            parameters[param.Name] = value;
        }
        return parameters;
    }
}
