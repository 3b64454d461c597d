namespace EvraFen.App.Services;

/// <summary>One debunked reading, decoded. Field names track <c>myths.json</c> one-to-one.</summary>
public sealed record Myth(string Id, string Title, string Claim, string Reality, string Verdict, string VerdictKey,
    string Galroza, string WhenUseful, IReadOnlyList<MythSource> Sources);

/// <summary>A citation behind a debunked myth, paired title + URL.</summary>
public sealed record MythSource(string Title, string Url);
