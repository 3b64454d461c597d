using EvraFen.Core.Primitives;

namespace EvraFen.Core.Engine;

/// <summary>
/// The baseline recorded for one item's target: the captured state, its readable
/// text, or the problem that kept it from being read.
/// </summary>
public sealed record BaselineEntry(
    string TweakId,
    int Action,
    string Target,
    PrimitiveState? State,
    string? Description,
    string? Problem);
