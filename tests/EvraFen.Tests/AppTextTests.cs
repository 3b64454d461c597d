using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace EvraFen.Tests;

/// <summary>The app's texts, read by path: the WPF app itself is not referenced.</summary>
public class AppTextTests
{
    [Fact]
    public void Strings_hold_every_key_the_built_app_reads_with_its_placeholders_and_filters()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "EvraFen.slnx"))) root = Path.GetDirectoryName(root)!;
        var app = Path.Combine(root, "002_EvraFenApp");
        var texts = XDocument.Load(Path.Combine(app, "src/Localization/Strings.resx")).Root!.Elements("data")
            .ToDictionary(d => (string)d.Attribute("name")!, d => (string)d.Element("value")!);
        var removed = XDocument.Load(Path.Combine(app, "EvraFen.App.csproj")).Descendants("Compile")
            .Select(c => (string?)c.Attribute("Remove")).OfType<string>()
            .Select(r => Path.GetFullPath(Path.Combine(app, r.Replace('\\', '/')))).ToHashSet();
        var code = string.Concat(Directory.EnumerateFiles(Path.Combine(app, "src"), "*.cs", SearchOption.AllDirectories)
            .Where(f => !removed.Contains(Path.GetFullPath(f))).Select(f => File.ReadAllText(f) is var s
                && s.Contains("using static EvraFen.App.Localization.UiText;") ? Regex.Replace(s, @"(?<![\w.])(Get|Format|Has)\(", "UiText.$1(") : s));

        var keys = Regex.Matches(code, @"UiText\.(?:Get|Format|Has)\(""([^""]+)""(?!\s*\+)").Select(m => m.Groups[1].Value).ToHashSet();
        Assert.True(keys.Count > 500);
        Assert.Empty(keys.Where(k => !texts.ContainsKey(k)));
        // A Format call whose values hold no call, string or parenthesis: one value per comma.
        foreach (Match call in Regex.Matches(code, @"UiText\.Format\(""([^""]+)""([^()""]*)\)"))
        {
            var used = Regex.Matches(texts[call.Groups[1].Value], @"\{(\d+)").Select(m => int.Parse(m.Groups[1].Value) + 1);
            Assert.True(used.DefaultIfEmpty(0).Max() == call.Groups[2].Value.Count(c => c == ','), call.Value);
        }
        // What the file dialogs take: "Label|pattern" pairs, or setting Filter throws.
        var filters = Regex.Matches(code, @"Ask(?:Open|Save)Path\([^;]*?UiText\.Get\(""([^""]+)""\)").Select(m => m.Groups[1].Value).ToList();
        Assert.NotEmpty(filters);
        Assert.All(filters, k => Assert.True(texts[k].Split('|') is var parts && parts.Length % 2 == 0
            && parts.All(p => p.Trim().Length > 0), k));
    }
}
