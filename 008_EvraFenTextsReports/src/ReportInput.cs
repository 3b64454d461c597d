using EvraFen.Bench.Analysis;

namespace EvraFen.Texts.Reports;

/// <summary>The machine line of a report; a part that was not detected is null or empty.</summary>
public sealed record ReportMachine(string Os, string? Cpu, IReadOnlyList<string> Gpus, int? RamGb, string? Manufacturer);

/// <summary>An applied tweak and the sources that document it.</summary>
public sealed record ReportTweak(string Id, string Name, IReadOnlyList<string> Sources);

/// <summary>Everything the HTML report shows, gathered by <see cref="ReportInputFactory"/>.</summary>
public sealed record ReportInput(
    string AppVersion,
    DateTimeOffset GeneratedAt,
    ReportMachine Machine,
    IReadOnlyList<ReportTweak> Tweaks,
    IReadOnlyList<BenchGroup> Benches);
