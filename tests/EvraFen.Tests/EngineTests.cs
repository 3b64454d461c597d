using EvraFen.Catalog;
using EvraFen.Core.Abstractions;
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
    private readonly EngineContext _engine;
    private readonly SystemProfile _profile;

    public EngineTests()
    {
        Environment.SetEnvironmentVariable(StandInFolder.Setting, null);
        var standIn = new WindowsStandIn(Path.Combine(_dir, "machine"));
        _engine = new EngineContext
        {
            Services = standIn.Services,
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

    private sealed class Elevated : IElevation
    {
        public bool IsElevated => true;
    }
}
