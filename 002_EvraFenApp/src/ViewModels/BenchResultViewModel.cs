using System.Collections.Generic;
using EvraFen.Bench.Model;
using EvraFen.Core.Engine;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

/// <summary>Строка «показатель — значение» обзора прогона.</summary>
public sealed record MetricLine(string Label, string Value);

/// <summary>Строка сравнения до/после: две цифры, дельта и вывод.</summary>
public sealed record ComparisonLine(string Label, string Baseline, string After, string Delta, StatusText Verdict);

/// <summary>Группа строк сравнения: заголовок, прогоны, предупреждения, строки и примечание.</summary>
public sealed record ComparisonGroup(
    string Title,
    string Runs,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<ComparisonLine> Lines,
    string Note);

/// <summary>Строка журнала: время, вид, фаза, краткий итог и предупреждение.</summary>
public sealed record HistoryLine(string When, string Kind, string Phase, string Summary, StatusText Warning);
