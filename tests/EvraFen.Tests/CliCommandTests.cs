using System.Runtime.CompilerServices;
using System.Text.Json;
using EvraFen.Cli;
using EvraFen.Core.Engine;
using EvraFen.WindowsHost;

namespace EvraFen.Tests;

/// <summary>
/// Off Windows the per-user data folder (journal, bench runs, licence, stand-in) of the test process
/// is a temporary folder, set before any test runs and deleted when the process ends, so a test run
/// leaves nothing in the user's own data folder.
/// </summary>
internal static class TestDataFolder
{
    [ModuleInitializer]
    internal static void Redirect()
    {
        var folder = Directory.CreateTempSubdirectory("evrafen-data-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(folder, recursive: true);
    }
}

/// <summary>
/// The commands over the tweak engine, hardware detection and the licence, run from the root as
/// the program starts them, on the Windows stand-in kept in a temporary folder.
/// </summary>
[Collection(nameof(WindowsStandIn))]
public sealed class CliCommandTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("evrafen-cli-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string PathOf(string name) => Path.Combine(_dir, name);

    private CliHost Host(StringWriter output, StringWriter error, string? answer = null)
    {
        Environment.SetEnvironmentVariable(StandInFolder.Setting, PathOf("machine"));
        return CliHost.CreateDefault(output, error, new StringReader(answer ?? string.Empty), canPrompt: answer is not null);
    }

    private (int Code, string Out, string Error) Run(params string[] args)
    {
        var (output, error) = (new StringWriter(), new StringWriter());
        return (CliApp.Run(args, Host(output, error)), output.ToString(), error.ToString());
    }

    [Fact]
    public void Audit_prints_the_report()
    {
        var (code, output, _) = Run("audit");

        Assert.Equal(ExitCodes.Success, code);
        Assert.Contains("JOURNAL // ÉTAT", output);
    }

    [Fact]
    public void Apply_plans_on_a_dry_run_and_changes_nothing_without_a_key()
    {
        var dryRun = Run("apply", "--profile", "safe", "--dry-run");
        Assert.Equal(ExitCodes.Success, dryRun.Code);
        Assert.Contains("bg.do.httponly", dryRun.Out);

        var apply = Run("apply", "--id", "bg.do.httponly", "--yes");
        Assert.Equal(ExitCodes.LicenseRequired, apply.Code);
        Assert.Contains(Text.LicenseRequired, apply.Error);
        Assert.False(File.Exists(PathOf("machine/registry.json")));

        var (code, _, error) = Run("apply");
        Assert.Equal((ExitCodes.InvalidArguments, Text.NeedSelection), (code, error.Trim()));
    }

    [Fact]
    public void Revert_puts_back_what_the_journal_holds()
    {
        // One tweak applied through the engine, as the app does.
        var host = Host(new StringWriter(), new StringWriter());
        var tweak = host.Engine.Catalog.Find("bg.do.httponly")!;
        new TransactionRunner(host.Engine).Execute(new Planner(host.Engine).Plan([tweak], host.Profile, host.Engine.ReadJournal().State));

        Assert.Contains("1 TWEAK(S)", Run("revert", "--all", "--dry-run").Out);
        // With --json, the question asked at a terminal stays off stdout.
        var declined = new StringWriter();
        Assert.Equal(ExitCodes.Success, CliApp.Run(["revert", "--all", "--json"], Host(declined, new StringWriter(), "n")));
        Assert.Empty(declined.ToString());
        var (code, output, _) = Run("revert", "--all", "--yes", "--json");

        Assert.Equal(ExitCodes.Success, code);
        Assert.Equal("reverted", JsonDocument.Parse(output).RootElement.GetProperty("tweaks")[0].GetProperty("outcome").GetString());
        Assert.Contains(Text.NothingToRevert, Run("revert", "--all", "--yes").Out);
        Assert.Equal(ExitCodes.InvalidArguments, Run("revert").Code);
    }

    [Fact]
    public void Detox_lists_its_checks_and_the_harmless_ones_only_on_request()
    {
        int Items(params string[] args) => JsonDocument.Parse(Run(args).Out).RootElement.GetProperty("items").GetArrayLength();

        Assert.InRange(Items("detox", "--json"), 1, Items("detox", "--harmless", "--json") - 1);
    }

    [Fact]
    public void Hardware_dump_writes_the_detection_as_json()
    {
        Assert.Equal(ExitCodes.Success, Run("hardware", "dump", "--out", PathOf("hw.json")).Code);

        Assert.True(JsonDocument.Parse(File.ReadAllText(PathOf("hw.json"))).RootElement.TryGetProperty("hardware", out _));
    }

    [Fact]
    public void Activate_refuses_a_key_this_machine_cannot_verify()
    {
        var (code, _, error) = Run("activate", "GALROZA-ABCDE-12345");

        Assert.Equal(ExitCodes.Refused, code);
        Assert.Contains(Text.LicenseInvalid, error);
    }

    [Fact]
    public void License_says_no_key_is_active()
    {
        var (code, output, _) = Run("license");

        Assert.Equal(ExitCodes.Success, code);
        Assert.Contains(Text.LicenseMissing, output);
    }
}
