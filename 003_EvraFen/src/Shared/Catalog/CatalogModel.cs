/*
 * What the validator hands back: one diagnostic per problem with the file and the span it points
 * at, and per file the accepted tweak nodes with the references and write targets they carry.
 */
using EvraFen.Shared.Json;

namespace EvraFen.Shared.Catalog;

internal sealed record CatalogDiagnostic(CatalogDiagnosticCode Code, string File, JsonPosition Start, int Length, string Message)
{
    /// <summary>"file(line,column): Code: message".</summary>
    public override string ToString() => $"{File}({Start.Line},{Start.Column}): {Code}: {Message}";
}

internal sealed class CatalogFileResult(string file)
{
    public string File { get; } = file;

    /// <summary>The root object, once the file parsed to one.</summary>
    public JsonObject? Root { get; set; }

    public List<CatalogTweakNode> Tweaks { get; } = [];
}

internal sealed class CatalogTweakNode(string file, string id, JsonObject node, JsonNode idNode)
{
    public string File { get; } = file;

    public string Id { get; } = id;

    public JsonObject Node { get; } = node;

    public JsonNode IdNode { get; } = idNode;

    public string? ExclusiveGroup { get; init; }

    /// <summary>Tweak ids named by requiresTweak and conflictsWith, with the node naming each.</summary>
    public List<KeyValuePair<string, JsonNode>> References { get; } = [];

    public List<CatalogTarget> Targets { get; } = [];
}

/// <summary>A lowercased canonical write target and the action that writes it.</summary>
internal sealed record CatalogTarget(string Canonical, JsonNode Node);
