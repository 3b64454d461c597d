using EvraFen.Core.Model;

namespace EvraFen.Core.Engine;

/// <summary>
/// One (tweak, pertinence, actions) row of a <see cref="BatchPlan"/>. Immutable.
/// </summary>
/// <remarks>
/// A named record rather than a bare tuple so a difference on one field stays human-readable
/// in a failure message instead of an opaque positional tuple. <c>record</c> gives value
/// equality / <c>with</c>-cloning / a <c>ToString</c> with no hand-written glue.
/// </remarks>
/// <param name="Definition">The tweak this row plans decisions for.</param>
/// <param name="Kind">This tweak's own pertinence decision for the run this plan was built for.</param>
/// <param name="Reason">The "why" behind the decided <paramref name="Kind"/>.</param>
/// <param name="Actions">The actions planned for this tweak, in execution order.</param>
public sealed record PlannedTweak(
    TweakDefinition Definition,
    PertinenceKind Kind,
    Reason Reason,
    IReadOnlyList<PlannedAction> Actions)
{
    /// <summary>
    /// True iff this tweak will be applied by the run this plan was built for
    /// (<see cref="PertinenceKind.Pertinent"/>). A small predicate on <see cref="Kind"/> here,
    /// not a stored flag that could drift out of sync with <see cref="Kind"/>.
    /// </summary>
    public bool WillApply => Kind == PertinenceKind.Pertinent;

    /// <summary>
    /// The questionnaire values this plan row resolved for its tweak. Never null by default
    /// (<see cref="PlanOptions.NoValues"/> for a tweak with no resolved values).
    /// </summary>
    public IReadOnlyDictionary<string, string> Parameters { get; init; } = PlanOptions.NoValues;
}
