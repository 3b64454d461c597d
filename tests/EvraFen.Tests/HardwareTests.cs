using System.Buffers.Binary;
using EvraFen.Bench.Model;
using EvraFen.Core.Model;
using EvraFen.Hardware.Detection;
using EvraFen.Texts.Reports;

namespace EvraFen.Tests;

public class HardwareTests
{
    [Fact]
    public void Topology_counts_cores_logical_processors_efficiency_classes_and_shared_l3()
    {
        byte[] buffer = [.. Core(efficiencyClass: 1, mask: 0b0011), .. Core(efficiencyClass: 0, mask: 0b1100),
            .. Cache(level: 3, size: 96 * 1024 * 1024, mask: 0b1111)];

        var topology = ProcessorTopologyParser.Parse(buffer);

        Assert.Equal(2, topology.PhysicalCores);
        Assert.Equal(4, topology.LogicalProcessors);
        Assert.Equal([0, 1], topology.EfficiencyClasses);
        Assert.Equal(new CacheInfo(3, 96 * 1024 * 1024, 4), Assert.Single(topology.L3Caches));
    }

    [Fact]
    public void Detected_games_list_executables_by_name_and_start_through_the_full_path()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "game.exe"), "");
        File.WriteAllText(Path.Combine(folder, "unins000.exe"), "");
        var sources = new GameSources(null, null, () => [("1", "Game", folder, null)], () => []);

        var game = Assert.Single(GameLibraries.Games(sources));

        Assert.Equal(["game.exe"], game.Executables);
        Assert.Equal(new GameLaunch(GameLaunchKind.Executable, Path.Combine(folder, "game.exe")), game.Launch);
    }

    [Fact]
    public void Report_shows_the_machine_and_each_verdict_as_encoded_html()
    {
        var profile = new SystemProfile
        {
            Os = new OsInfo(22631, 4460, "23H2", "Professional", false),
            Hardware = new HardwareSnapshot
            {
                Platform = new PlatformInfo { Manufacturer = "Maker <&>", Model = "Box" },
                Cpu = new CpuInfo { Vendor = "AuthenticAMD", Brand = "Ryzen 7", Class = CpuClass.AmdStandard },
            },
        };
        var start = new DateTimeOffset(2026, 1, 5, 10, 0, 0, TimeSpan.Zero);
        var runs = new[] { 100.0, 102, 98, 60, 61, 59 }
            .Select((v, i) => BenchAnalysisTests.Run(i < 3 ? BenchPhase.Baseline : BenchPhase.After, start.AddMinutes(i), v));

        var html = HtmlReport.Build(ReportInputFactory.Create("1.0.0", start, profile, [], runs));

        Assert.StartsWith("<!DOCTYPE html>", html);
        Assert.Contains("Maker &lt;&amp;&gt; Box", html);
        Assert.Contains("Ryzen 7", html);
        Assert.Contains("amélioré", html);
    }

    private static byte[] Core(byte efficiencyClass, ulong mask)
    {
        var entry = new byte[48];
        BinaryPrimitives.WriteInt32LittleEndian(entry, 0);
        BinaryPrimitives.WriteInt32LittleEndian(entry.AsSpan(4), entry.Length);
        entry[9] = efficiencyClass;
        BinaryPrimitives.WriteUInt16LittleEndian(entry.AsSpan(30), 1);
        BinaryPrimitives.WriteUInt64LittleEndian(entry.AsSpan(32), mask);
        return entry;
    }

    private static byte[] Cache(byte level, uint size, ulong mask)
    {
        var entry = new byte[56];
        BinaryPrimitives.WriteInt32LittleEndian(entry, 2);
        BinaryPrimitives.WriteInt32LittleEndian(entry.AsSpan(4), entry.Length);
        entry[8] = level;
        BinaryPrimitives.WriteUInt32LittleEndian(entry.AsSpan(12), size);
        BinaryPrimitives.WriteUInt16LittleEndian(entry.AsSpan(38), 1);
        BinaryPrimitives.WriteUInt64LittleEndian(entry.AsSpan(40), mask);
        return entry;
    }
}
