using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using EvraFen.Bench.Analysis;

namespace EvraFen.Texts.Reports;

/// <summary>
/// Writes the report as one self-contained HTML page: the machine, the applied tweaks with their
/// sources, and each bench's before/after comparison with its verdicts. Nothing is loaded from
/// outside the file; every text from the machine or the catalog is HTML-encoded.
/// </summary>
public static class HtmlReport
{
    private const string Style =
        "body{font-family:Segoe UI,Arial,sans-serif;margin:2em auto;max-width:60em;color:#222}" +
        "h1{font-size:1.6em}h2{font-size:1.2em;border-bottom:1px solid #ccc;margin-top:2em}" +
        "table{border-collapse:collapse;width:100%}th,td{text-align:left;padding:.3em .6em;border-bottom:1px solid #eee}" +
        "td.n{text-align:right}.improved{color:#1a7f37}.regressed{color:#b42318}.note{color:#666}";

    public static string Build(ReportInput input)
    {
        var html = new StringBuilder();
        html.Append("<!DOCTYPE html><html lang=\"fr\"><head><meta charset=\"utf-8\"><title>Rapport EvraFen</title><style>")
            .Append(Style).Append("</style></head><body>");
        html.Append("<h1>Rapport EvraFen</h1><p class=\"note\">")
            .Append(E($"Version {input.AppVersion} · {input.GeneratedAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)}"))
            .Append("</p>");

        var machine = input.Machine;
        html.Append("<h2>Machine</h2><table>");
        Row(html, "Système", machine.Os);
        Row(html, "Fabricant", machine.Manufacturer ?? "?");
        Row(html, "Processeur", machine.Cpu ?? "?");
        Row(html, "Carte(s) graphique(s)", machine.Gpus.Count == 0 ? "?" : string.Join(" · ", machine.Gpus));
        Row(html, "Mémoire", machine.RamGb is { } ram ? $"{ram} Go" : "?");
        html.Append("</table>");

        html.Append("<h2>Tweaks appliqués</h2>");
        if (input.Tweaks.Count == 0)
        {
            html.Append("<p>Aucun tweak appliqué.</p>");
        }
        else
        {
            html.Append("<table><tr><th>Tweak</th><th>Sources</th></tr>");
            foreach (var tweak in input.Tweaks)
            {
                html.Append("<tr><td>").Append(E(tweak.Name)).Append("<br><span class=\"note\">").Append(E(tweak.Id))
                    .Append("</span></td><td>").Append(string.Join("<br>", tweak.Sources.Select(Source))).Append("</td></tr>");
            }
            html.Append("</table>");
        }

        html.Append("<h2>Mesures avant · après</h2>");
        if (input.Benches.Count == 0)
        {
            html.Append("<p>Aucune mesure.</p>");
        }
        foreach (var group in input.Benches)
        {
            Bench(html, group);
        }

        return html.Append("</body></html>").ToString();
    }

    private static void Bench(StringBuilder html, BenchGroup group)
    {
        html.Append("<h3>").Append(E(BenchText.Kind(group.Kind) + (group.Target is null ? string.Empty : " · " + group.Target)))
            .Append("</h3><p class=\"note\">").Append(E($"{group.Baseline.Count} référence(s) · {group.After.Count} après")).Append("</p>");
        foreach (var difference in group.Differences)
        {
            html.Append("<p class=\"note\">! ").Append(E(BenchText.Precondition(difference))).Append("</p>");
        }

        if (group.Comparisons.Count == 0)
        {
            html.Append("<p>Pas de comparaison : il faut des mesures de référence et après changement.</p>");
            return;
        }

        html.Append("<table><tr><th>Métrique</th><th>Référence</th><th>Après</th><th>Écart</th><th>p</th><th>Verdict</th></tr>");
        foreach (var c in group.Comparisons)
        {
            var css = c.Verdict switch { Verdict.Improved => "improved", Verdict.Regressed => "regressed", _ => "note" };
            html.Append("<tr><td>").Append(E(BenchText.Metric(c.Key)))
                .Append("</td><td class=\"n\">").Append(E(BenchText.Value(c.BaselineMean, c.Unit)))
                .Append("</td><td class=\"n\">").Append(E(BenchText.Value(c.AfterMean, c.Unit)))
                .Append("</td><td class=\"n\">").Append(E(BenchText.Percent(c.DeltaPercent)))
                .Append("</td><td class=\"n\">").Append(c.PValue is { } p ? p.ToString("0.000", CultureInfo.CurrentCulture) : "—")
                .Append("</td><td class=\"").Append(css).Append("\">").Append(E(BenchText.Verdict(c.Verdict))).Append("</td></tr>");
        }
        html.Append("</table>");
    }

    private static void Row(StringBuilder html, string label, string value) =>
        html.Append("<tr><th>").Append(E(label)).Append("</th><td>").Append(E(value)).Append("</td></tr>");

    /// <summary>A web address becomes a link; any other source stays text.</summary>
    private static string Source(string source) =>
        Uri.TryCreate(source, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            ? $"<a href=\"{E(uri.AbsoluteUri)}\">{E(source)}</a>"
            : E(source);

    /// <summary>Markup characters are escaped; accented letters stay as they are.</summary>
    private static readonly HtmlEncoder Encoder = HtmlEncoder.Create(UnicodeRanges.All);

    private static string E(string text) => Encoder.Encode(text);
}
