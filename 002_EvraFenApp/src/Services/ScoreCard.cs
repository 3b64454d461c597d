/*
 * Per-axis scores with passed and counted tallies, plus an optional global.
 */
using EvraFen.Core.Model;

namespace EvraFen.App.Services;

public sealed record AxisScore(ScoreAxis Axis, int? Value, int Passed, int Counted);
public sealed record ScoreCard(IReadOnlyList<AxisScore> Axes, int? Global);
