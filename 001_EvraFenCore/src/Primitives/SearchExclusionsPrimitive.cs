using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using EvraFen.Shared.Guardrails;

namespace EvraFen.Core.Primitives;

/// <summary>
/// Keeps Windows Search from indexing the named folders, through a user crawl-scope rule per
/// folder. Restore gives each folder back the rule it had, or removes the one apply added when it
/// had none.
/// </summary>
internal sealed class SearchExclusionsPrimitive : IActionPrimitive
{
    private readonly SearchExclusionsAction _action;
    private readonly ISearchScope _search;
    private readonly IReadOnlyList<string> _folders;

    public SearchExclusionsPrimitive(SearchExclusionsAction action, ISearchScope search, IReadOnlyList<string>? folders)
    {
        _action = action;
        _search = search;
        _folders = folders ?? Array.Empty<string>();
        GuardRequest = new GuardRequest(GuardTargetKind.SearchIndex, "exclusions");

        if (folders is null || folders.Count == 0)
        {
            Unavailable = new Reason(ReasonCode.ParameterRequired, action.FoldersParameter);
            return;
        }
        // Only full local paths name a folder of the crawl scope.
        var invalid = _folders.FirstOrDefault(f => !Path.IsPathFullyQualified(f));
        if (invalid is not null)
            Unavailable = new Reason(ReasonCode.ParameterInvalid, action.FoldersParameter, invalid);
    }

    public ActionDefinition Definition => _action;
    public string Target => "search:exclusions";
    public Reason? Unavailable { get; }
    public GuardRequest GuardRequest { get; }

    /// <summary>
    /// One folder per line; blank lines dropped and folders differing only in case kept once.
    /// </summary>
    public static IReadOnlyList<string>? ParseFolders(string? parameter) =>
        parameter?.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    public PrimitiveState Read() => new SearchState(
        _folders.Select(f => new SearchEntry(f, _search.UserRule(f), _search.IsIndexed(f))).ToList());

    public bool CanApply(PrimitiveState current) => ((SearchState)current).Entries.Count > 0;

    public bool IsTargetGone(PrimitiveState current) => false;

    public bool IsSatisfied(PrimitiveState current) => ((SearchState)current).Entries.All(e => !e.Indexed);

    public bool Matches(PrimitiveState a, PrimitiveState b) =>
        ((SearchState)a).Entries.Select(e => (e.Folder.ToUpperInvariant(), e.Indexed))
            .SequenceEqual(((SearchState)b).Entries.Select(e => (e.Folder.ToUpperInvariant(), e.Indexed)));

    public PrimitiveState Apply(PrimitiveState current)
    {
        foreach (var entry in ((SearchState)current).Entries.Where(e => e.Indexed))
            _search.Exclude(entry.Folder);
        return Read();
    }

    /// <summary>
    /// Only folders that were indexed at snapshot time were excluded by apply.
    /// </summary>
    public PrimitiveState Restore(PrimitiveState snapshot, PrimitiveState applied)
    {
        foreach (var entry in ((SearchState)snapshot).Entries.Where(e => e.Indexed))
            _search.Restore(entry.Folder, entry.Rule);
        return Read();
    }

    public string Describe(PrimitiveState state) => string.Join(", ",
        ((SearchState)state).Entries.Select(e => e.Folder + ": " + (e.Indexed ? "indexed" : "excluded")));

    public string DescribeDesired() => "excluded";
}
