/*
 * Holds one note as an immutable record for JSON storage: Kind is written by name rather than
 * number, ResellerKeyId ties the note to a reseller when set, and IsOpenError is computed and left
 * out of the JSON.
 */
using System.Text.Json.Serialization;

namespace EvraFen.Core.Licensing;

/// <summary>A note kept in Keygen, optionally about one reseller.</summary>
public sealed record KeygenNote
{
    public required string Id { get; init; }

    [JsonConverter(typeof(JsonStringEnumConverter<NoteKind>))]
    public NoteKind Kind { get; init; }

    public string Text { get; init; } = string.Empty;

    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset UpdatedAt { get; init; }

    public string? ResellerKeyId { get; init; }

    public bool Pinned { get; init; }

    public DateTimeOffset? ResolvedAt { get; init; }

    /// <summary>An error note that has not been resolved.</summary>
    [JsonIgnore]
    public bool IsOpenError => Kind == NoteKind.Error && ResolvedAt == null;
}
