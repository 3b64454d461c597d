/*
 * Loads an embedded markdown resource and parses it line by line into Myth records. Parse keeps
 * the current entry's id, title, bullet fields and links in local state, and the nested Flush
 * turns that state into one Myth whenever a new "### " heading, a "## " line, a "---" line or the
 * end of the text closes the entry. A heading whose id is a range switches on table mode, where
 * each matching row becomes its own Forbidden Myth and the block itself emits nothing. Clean
 * strips link syntax, bold and code marks from the displayed text.
 */
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace EvraFen.App.Services;

public static partial class MythCatalog
{
    public const string ResourceName = "EvraFen.App.MYTHS.md";
    /// <summary>
    /// Key looks for every needle and keeps the one found earliest in the lowercased verdict; on
    /// equal positions the earlier array entry wins, because OrderBy is stable.
    /// </summary>
    private static readonly (string Needle, string Verdict)[] Verdicts =
    [
        ("réel mais interdit", "Forbidden"), ("interdit", "Forbidden"), ("placebo", "Placebo"), ("marginal", "Marginal"), ("contextuel", "Contextual"), ("nuisible", "Harmful")
    ];
    public static IReadOnlyList<Myth> LoadEmbedded()
    {
        // A missing resource throws instead of yielding an empty catalog.
        using var stream = typeof(MythCatalog).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"Missing resource {ResourceName}.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return Parse(reader.ReadToEnd());
    }
    public static IReadOnlyList<Myth> Parse(string markdown)
    {
        var result = new List<Myth>();
        string? id = null, title = null;
        Dictionary<string, string> fields = new(StringComparer.Ordinal);
        List<MythSource> links = [];
        var table = false;
        foreach (var raw in markdown.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            // These lines close the entry without opening a new one, so the lines after them are
            // skipped until the next heading.
            if (line.StartsWith("## ", StringComparison.Ordinal) || line == "---") { Flush(); continue; }
            var heading = Heading().Match(line);
            // The id is either "M12" or a range such as "M3 à M7", and only the range form turns
            // on table mode.
            if (heading.Success) { Flush(); id = heading.Groups[1].Value; title = heading.Groups[2].Value; table = id.Contains(" à ", StringComparison.Ordinal); continue; }
            if (id is null) continue;
            if (table)
            {
                var row = TableRow().Match(line);
                // Column 5 supplies both the cleaned sources text and the links, and the reality
                // text is built from columns 3 and 4.
                if (row.Success) result.Add(new Myth(row.Groups[1].Value, Clean(row.Groups[2].Value), null, "Effet réel : " + Clean(row.Groups[3].Value) + ". Pourquoi c'est interdit : " + Clean(row.Groups[4].Value), "Réel mais interdit", "Forbidden", Clean(row.Groups[5].Value), null, Links(row.Groups[5].Value).ToList()));
                continue;
            }
            var bullet = Bullet().Match(line);
            if (bullet.Success) { fields[bullet.Groups[1].Value] = bullet.Groups[2].Value; links.AddRange(Links(bullet.Groups[2].Value)); continue; }
            // A line indented by two spaces continues the last field the dictionary enumerates,
            // with leading dashes dropped; it is ignored before any field exists.
            if (line.StartsWith("  ", StringComparison.Ordinal) && line.Trim().Length > 0 && fields.Count > 0)
            {
                var last = fields.Keys.Last(); fields[last] += " " + line.Trim().TrimStart('-', ' '); links.AddRange(Links(line));
            }
        }
        Flush();
        return result;
        void Flush()
        {
            // Table blocks and text before any heading emit nothing, but the state is still reset.
            if (id is null || table) { id = null; fields.Clear(); links = []; table = false; return; }
            var verdict = fields.GetValueOrDefault("Verdict");
            // Absent labels become null, and duplicate URLs keep their first occurrence.
            result.Add(new Myth(id, Clean(title!), Field("Affirmation"), Field("Réalité"), verdict is null ? null : Clean(verdict), Key(verdict), Field("GALROZA"), Field("Quand ça a un effet"), [.. links.DistinctBy(l => l.Url)]));
            id = null; fields.Clear(); links = []; table = false;
        }
        string? Field(string label) => fields.TryGetValue(label, out var value) ? Clean(value) : null;
    }
    /// <summary>
    /// "placebo, parfois nuisible" finds placebo at 0 and nuisible later, so it gives Placebo; no
    /// match leaves the default tuple's null, which gives Other.
    /// </summary>
    private static string Key(string? verdict)
    {
        if (verdict is null) return "Other";
        var probe = verdict.ToLowerInvariant();
        return Verdicts.Select(v => (v.Verdict, Index: probe.IndexOf(v.Needle, StringComparison.Ordinal))).Where(v => v.Index >= 0).OrderBy(v => v.Index).FirstOrDefault().Verdict ?? "Other";
    }
    /// <summary>
    /// Only https links become sources, but Clean still keeps the text of the others.
    /// </summary>
    private static IEnumerable<MythSource> Links(string text) => LinkPattern().Matches(text).Select(m => new MythSource(Clean(m.Groups[1].Value), m.Groups[2].Value)).Where(s => s.Url.StartsWith("https://", StringComparison.Ordinal));
    internal static string Clean(string text) => LinkPattern().Replace(text, "$1").Replace("**", string.Empty, StringComparison.Ordinal).Replace("`", string.Empty, StringComparison.Ordinal).Trim();
    [GeneratedRegex("^### (M\\d+(?: à M\\d+)?) — (.+)$")] private static partial Regex Heading();
    [GeneratedRegex("^- \\*\\*(.+?)\\*\\* :\\s?(.*)$")] private static partial Regex Bullet();
    [GeneratedRegex("^\\| (M\\d+) \\| (.+?) \\| (.+?) \\| (.+?) \\| (.+?) \\|$")] private static partial Regex TableRow();
    [GeneratedRegex(@"\[([^\]]+)\]\(([^)\s]+)\)")] private static partial Regex LinkPattern();
}
