/*
 * The parsed JSON tree the catalog validator walks: every node keeps where it stands in the text,
 * so a diagnostic can point at the exact value or property name.
 */
using System.Globalization;

namespace EvraFen.Shared.Json;

/// <summary>A place in the text: zero-based offset, one-based line and column.</summary>
internal readonly record struct JsonPosition(int Offset, int Line, int Column);

internal abstract class JsonNode(JsonKind kind, JsonPosition start, int length)
{
    public JsonKind Kind { get; } = kind;

    public JsonPosition Start { get; } = start;

    public int Length { get; } = length;

    /// <summary>Lowercase kind for messages; true and false both read "boolean".</summary>
    public string KindName => Kind is JsonKind.True or JsonKind.False ? "boolean" : Kind.ToString().ToLowerInvariant();
}

internal sealed class JsonProperty(string name, JsonPosition nameStart, int nameEnd, JsonNode value)
{
    public string Name { get; } = name;

    public JsonPosition NameStart { get; } = nameStart;

    /// <summary>Offset just after the closing quote of the name.</summary>
    public int NameEnd { get; } = nameEnd;

    public JsonNode Value { get; } = value;
}

internal sealed class JsonObject(IReadOnlyList<JsonProperty> properties, JsonPosition start, int length)
    : JsonNode(JsonKind.Object, start, length)
{
    public IReadOnlyList<JsonProperty> Properties { get; } = properties;

    /// <summary>The value of the first property with this exact name, or null.</summary>
    public JsonNode? Get(string name)
    {
        foreach (var property in Properties)
        {
            if (property.Name == name)
                return property.Value;
        }

        return null;
    }
}

internal sealed class JsonArray(IReadOnlyList<JsonNode> items, JsonPosition start, int length)
    : JsonNode(JsonKind.Array, start, length)
{
    public IReadOnlyList<JsonNode> Items { get; } = items;
}

internal sealed class JsonString(string value, JsonPosition start, int length)
    : JsonNode(JsonKind.String, start, length)
{
    public string Value { get; } = value;
}

internal sealed class JsonNumber(string raw, JsonPosition start, int length)
    : JsonNode(JsonKind.Number, start, length)
{
    /// <summary>The number exactly as written.</summary>
    public string Raw { get; } = raw;

    public bool IsInteger => Raw.IndexOfAny(['.', 'e', 'E']) < 0;

    public bool TryGetInt64(out long value) =>
        long.TryParse(Raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);

    public bool TryGetUInt64(out ulong value) =>
        ulong.TryParse(Raw, NumberStyles.None, CultureInfo.InvariantCulture, out value);
}

/// <summary>true, false or null.</summary>
internal sealed class JsonLiteral(JsonKind kind, JsonPosition start, int length) : JsonNode(kind, start, length)
{
    public bool BooleanValue => Kind == JsonKind.True;
}

internal sealed class JsonParseException(string message, JsonPosition position) : Exception(message)
{
    public JsonPosition Position { get; } = position;
}
