using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Bench.Analysis;
using EvraFen.Bench.Model;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;
using EvraFen.Texts;
using System.Windows.Input;

namespace EvraFen.App.ViewModels;

public sealed record Kpi(
    string Label,
    string Value,
    string Unit,
    StatusText Caption,
    string? Tooltip = null,
    int? Score = null);

public sealed record CategoryRow(
    string Name,
    StatusText State,
    string InPlace,
    string Drifts,
    string LastMeasure);

/// <summary>The dashboard home.</summary>
public sealed partial class DashboardViewModel : ObservableObject, IPage
{
}
