using System.Text.Json;
using EvraFen.Catalog;
using EvraFen.Cli;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;
using EvraFen.WindowsHost;

namespace EvraFen.Tests;

/// <summary>
/// Each job of evrafen-cli, run from its root as the program starts it, on the Windows stand-in
/// kept in a temporary folder.
/// </summary>
[Collection(nameof(WindowsStandIn))]
public sealed class CliTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("evrafen-cli-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string PathOf(string name) => Path.Combine(_dir, name);

    private (int Code, string Out) Run(params string[] args)
    {
        Environment.SetEnvironmentVariable(StandInFolder.Setting, PathOf("machine"));
        var output = new StringWriter();
        var host = CliHost.CreateDefault(output, new StringWriter(), new StringReader(string.Empty), canPrompt: false);
        return (CliApp.Run(args, host), output.ToString());
    }

    /// <summary>A network run against the stand-in's gateway alone, exported to a file.</summary>
    private string Measure(string phase)
    {
        var file = PathOf(phase + ".json");
        Assert.Equal(ExitCodes.Success, Run("bench", "net", "--targets", "", "--count", "1", "--yes", "--phase", phase, "--out", file, "--json").Code);
        return file;
    }

    [Fact]
    public void Baseline_capture_writes_one_entry_per_catalog_action()
    {
        Assert.Equal(ExitCodes.Success, Run("baseline", "capture", "--out", PathOf("baseline.json")).Code);

        var baseline = BaselineService.Parse(File.ReadAllText(PathOf("baseline.json")));
        Assert.Equal(TweakCatalog.LoadEmbedded().All.Sum(t => t.Actions.Count), baseline.Entries.Count);
    }

    [Fact]
    public void Bench_measure_prints_and_exports_the_run()
    {
        var (code, output) = Run("bench", "idle", "--phase", "after", "--out", PathOf("idle.json"), "--json");

        Assert.Equal(ExitCodes.Success, code);
        Assert.Equal("after", JsonDocument.Parse(output).RootElement.GetProperty("run").GetProperty("phase").GetString());
        Assert.True(File.Exists(PathOf("idle.json")));
    }

    [Fact]
    public void Bench_list_wraps_the_stored_runs_in_its_schema()
    {
        var (code, output) = Run("bench", "list", "--json");

        Assert.Equal(ExitCodes.Success, code);
        Assert.Equal("evrafen.bench-list/1", JsonDocument.Parse(output).RootElement.GetProperty("schema").GetString());
    }

    [Fact]
    public void Bench_compare_groups_the_given_runs_by_kind()
    {
        var (code, output) = Run("bench", "compare", "--run", Measure("baseline"), Measure("after"), "--json");

        Assert.Equal(ExitCodes.Success, code);
        var group = Assert.Single(JsonDocument.Parse(output).RootElement.GetProperty("groups").EnumerateArray());
        Assert.Equal((1, 1), (group.GetProperty("baseline").GetInt32(), group.GetProperty("after").GetInt32()));
    }

    [Fact]
    public void Report_writes_a_self_contained_html_file()
    {
        Assert.Equal(ExitCodes.Success, Run("report", "--out", PathOf("report.html"), "--run", Measure("baseline")).Code);

        Assert.Contains("<html", File.ReadAllText(PathOf("report.html")), StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void Debloat_apply_without_a_key_removes_nothing()
    {
        // One light-level app is installed on the machine.
        var family = TweakCatalog.LoadEmbedded().All.Where(t => t.IsDebloat && t.DebloatLevel == DebloatLevel.Light)
            .SelectMany(t => t.Actions).OfType<AppxPackageAction>().First().Family;
        var installed = new Dictionary<string, AppxPackageEntry[]> { [family] = [new(family + "_1.0", "1.0", false, false)] };
        new StandInFolder(PathOf("machine")).Write("packages.json", new { installed });

        var (code, _) = Run("debloat", "--level", "light", "--apply", "--yes", "--json");

        Assert.Equal(Environment.IsPrivilegedProcess ? ExitCodes.LicenseRequired : ExitCodes.NotElevated, code);
        Assert.Single(new StandInPackageManager(new StandInFolder(PathOf("machine"))).Installed(family));
    }

    [Fact]
    public void Session_reports_its_state_in_its_schema()
    {
        var (code, output) = Run("session", "--json");

        Assert.Equal(ExitCodes.Success, code);
        Assert.Equal("evrafen.session/1", JsonDocument.Parse(output).RootElement.GetProperty("schema").GetString());
    }

    [Fact]
    public void Root_answers_help_and_version_and_refuses_bad_arguments()
    {
        var help = Run("--help");
        Assert.Equal(ExitCodes.Success, help.Code);
        Assert.Contains("debloat", help.Out);
        Assert.Equal(ExitCodes.Success, Run("--version").Code);
        Assert.Equal(ExitCodes.InvalidArguments, Run("bench", "dpc", "--phase", "later").Code);
    }
}
