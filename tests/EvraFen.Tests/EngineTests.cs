using System.Reflection;
using EvraFen.App.Services;
using EvraFen.App.ViewModels;
using EvraFen.Catalog;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Cleaning;
using EvraFen.Core.Engine;
using EvraFen.Core.Journaling;
using EvraFen.Core.Model;
using EvraFen.Core.Windows;
using EvraFen.WindowsHost;

namespace EvraFen.Tests;

/// <summary>
/// Plan, apply, audit and revert through the engine as the hosts join it, on the Windows stand-in
/// kept in a temporary folder.
/// </summary>
[Collection(nameof(WindowsStandIn))]
public sealed class EngineTests : IDisposable
{
    private static readonly RegistryLocation DeliveryOptimization =
        new(RegistryHiveRoot.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization");

    private readonly string _dir = Directory.CreateTempSubdirectory("evrafen-engine-").FullName;
    private readonly QosPolicies _qos = new();
    private readonly EngineContext _engine;
    private readonly SystemProfile _profile;

    public EngineTests()
    {
        Environment.SetEnvironmentVariable(StandInFolder.Setting, null);
        var standIn = new WindowsStandIn(Path.Combine(_dir, "machine"));
        _engine = new EngineContext
        {
            Services = standIn.Services with { Qos = _qos },
            Journal = new Journal(new FileJournalStorage(new GalrozaPaths(_dir)), SystemClock.Instance),
            Lock = new NamedMutexEngineLock(),
            WritePolicy = WritePolicies.ForThisBuild(),
            Elevation = new Elevated(),
            Catalog = TweakCatalog.LoadEmbedded(),
            Os = standIn.Os,
        };
        _profile = ProfileBuilder.Build(standIn.Os, standIn.DetectHardware());
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private BatchReport Apply(params string[] ids) =>
        new TransactionRunner(_engine).Execute(new Planner(_engine).Plan(
            ids.Select(id => _engine.Catalog.Find(id)!), _profile, _engine.ReadJournal().State));

    private RegistryData? DownloadMode => _engine.Services.Registry.GetValue(DeliveryOptimization, "DODownloadMode");

    [Fact]
    public void Apply_journals_the_change_and_revert_puts_the_machine_back_exactly()
    {
        var report = Apply(TweakIds.BgDoHttponly);

        Assert.Equal(TweakOutcome.Committed, Assert.Single(report.Tweaks).Outcome);
        Assert.Equal(RegistryData.DWord(0), DownloadMode);
        Assert.Contains(TweakIds.BgDoHttponly, _engine.ReadJournal().State.ActiveTweakIds);

        new RevertService(_engine).Execute(RevertSelection.Everything, DriftPolicy.Restore);

        Assert.Null(DownloadMode);
        Assert.False(_engine.Services.Registry.KeyExists(DeliveryOptimization));
        Assert.Empty(_engine.ReadJournal().State.ActiveTweakIds);
    }

    [Fact]
    public void Drift_is_found_by_the_audit_and_kept_under_the_keep_policy()
    {
        Apply(TweakIds.BgDoHttponly);
        _engine.Services.Registry.SetValue(DeliveryOptimization, "DODownloadMode", RegistryData.DWord(3));

        var audit = new AuditService(_engine).Run(_profile);
        Assert.Equal(DriftKind.Altered, Assert.Single(audit.Drift).Kind);

        new RevertService(_engine).Execute(RevertSelection.Everything, DriftPolicy.Keep);
        Assert.Equal(RegistryData.DWord(3), DownloadMode);
        Assert.Empty(_engine.ReadJournal().State.ActiveTweakIds);
    }

    [Fact]
    public void Conditions_left_empty_pass_and_a_listed_family_must_match()
    {
        Assert.Null(ConditionEvaluator.Evaluate(ConditionSet.None, _profile, new HashSet<string>()));

        var otherFamily = _profile.Os.IsWindows11 ? OsFamily.Win10 : OsFamily.Win11;
        var refused = ConditionEvaluator.Evaluate(new ConditionSet { Os = [otherFamily] }, _profile, new HashSet<string>());
        Assert.Equal(ReasonCode.OsMismatch, refused?.Code);
    }

    [Fact]
    public void Cleaner_empties_the_temp_folder_and_logs_the_run()
    {
        var temp = Directory.CreateDirectory(Path.Combine(_dir, "Temp", "sub")).Parent!.FullName;
        File.WriteAllBytes(Path.Combine(temp, "sub", "a.tmp"), new byte[10]);
        var services = new CleanerServices(new WindowsCleanerFileSystem(), new Tools(),
            () => new CleanerPaths(temp, _dir, _dir, Path.Combine(_dir, "Windows"), _dir, null!), _dir);

        var report = new Cleaner(_engine, services).Run(CleanerMode.Quick, CleanOptions.None, null);

        Assert.Equal(10, report.Results.Single(r => r.Id == CleanOperationId.UserTemp).BytesFreed);
        Assert.Empty(Directory.EnumerateFileSystemEntries(temp));
        Assert.Contains("UserTemp: Ok - 10 B", File.ReadAllText(report.LogFile));
    }

    [Fact]
    public void Game_session_settings_round_trip_and_an_unknown_pause_tweak_is_refused()
    {
        var store = new GameSessionStore(Path.Combine(_dir, "session.json"));
        var settings = new GameSessionSettings { Games = ["game.exe"], PurgeStandby = true, PurgeThresholdMb = 2048 };

        store.Save(settings, _engine.Catalog);
        var (loaded, issues) = store.Load(_engine.Catalog);

        Assert.Empty(issues);
        Assert.Equal(settings.Games, loaded.Games);
        Assert.Equal(2048, loaded.PurgeThresholdMb);
        Assert.Throws<ArgumentException>(() => store.Save(settings with { PauseTweaks = ["no.such.tweak"] }, _engine.Catalog));

        // A hand-edited file with a null game entry still loads, without that entry.
        var (edited, _) = GameSession.Parse("""{"format":1,"games":[null," game.exe "]}""", _engine.Catalog);
        Assert.Equal(["game.exe"], edited.Games);
    }

    [Fact]
    public async Task Qos_card_keeps_its_rules_on_a_refused_name_and_tells_of_a_failed_removal()
    {
        var (app, state) = ApplyToGame("net.qos.dscp");
        var ui = DispatchProxy.Create<IUserInteraction, User>();
        var card = new QosToolViewModel(app, ui, () => Task.CompletedTask) { NewExecutable = "Pokémon.exe" };
        card.Update(state);

        await card.AddCommand.ExecuteAsync();
        Assert.Equal("game.exe", Assert.Single(_qos.List()).AppPath);

        _qos.Locked = true;
        await Assert.Single(card.Rules).Remove!.ExecuteAsync();
        Assert.Equal([Tone.Warning, Tone.Error], ((User)ui).Shown);
    }

    [Fact]
    public async Task Game_priority_stays_on_a_refused_name_and_a_failed_removal_is_no_success()
    {
        var (app, state) = ApplyToGame(GamePriority.TweakId);
        var ui = DispatchProxy.Create<IUserInteraction, User>();
        var selections = new GameSelections();

        foreach (var refused in new[] { "Pokémon.exe", "EasyAntiCheat.exe" })
        {
            selections.Reset([], state.Priority);
            selections.SetPriority(refused, true);
            Assert.False(await GameListChanges.ApplyPriorityAsync(app, ui, state, selections, _ => { }));
            Assert.Equal(["game.exe"], GamePriority.Read(_engine.ReadJournal().State).Executables);
        }

        // The registry can no longer be read, so the revert fails.
        File.WriteAllText(Path.Combine(_dir, "machine", "registry.json"), "{");
        selections.Reset([], GamePriority.None);
        Assert.False(await GameListChanges.ApplyPriorityAsync(app, ui, state, selections, _ => { }));
    }

    /// <summary>Applies a per-game tweak to game.exe, then loads the machine as the app does.</summary>
    private (AppEngine App, MachineState State) ApplyToGame(string id)
    {
        var app = new AppEngine(_engine, () => _profile, () => new DataDirectoryInspection(_dir, default), _dir);
        new TransactionRunner(_engine).Execute(app.Plan([_engine.Catalog.Find(id)!], _profile,
            new Dictionary<string, IReadOnlyDictionary<string, string>>
            {
                [id] = new Dictionary<string, string> { ["executables"] = "game.exe", ["priority"] = GamePriority.High },
            }));
        return (app, app.Load());
    }

    /// <summary>Accepts every question and notes the tone of each message and toast.</summary>
    public class User : DispatchProxy
    {
        public List<Tone> Shown { get; } = [];

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            Shown.AddRange(args!.Select(a => a is Toast toast ? toast.Tone : a).OfType<Tone>());
            return true;
        }
    }

    private sealed class QosPolicies : IQosPolicies
    {
        private readonly List<QosPolicyEntry> _rules = [];

        public bool Locked { get; set; }

        public IReadOnlyList<QosPolicyEntry> List() => _rules;
        public void Create(string name, string appPath, int dscp) => _rules.Add(new(name, appPath, dscp));
        public void Delete(string name) => _rules.RemoveAll(r => Locked ? throw new UnauthorizedAccessException() : r.Name == name);
    }

    private sealed class Elevated : IElevation
    {
        public bool IsElevated => true;
    }

    private sealed class Tools : ICleanerTools
    {
        public bool FlushDns() => true;
        public bool EmptyRecycleBin() => false;
        public int CleanupComponentStore(CancellationToken cancellation) => 0;
    }
}
