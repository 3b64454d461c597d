namespace EvraFen.App.ViewModels;

/// <summary>
/// A summary shown before confirming: a title, its lines and the number of tweaks to apply.
/// </summary>
public sealed record SimulationSummary(string Title, IReadOnlyList<string> Lines, int ToApply);
