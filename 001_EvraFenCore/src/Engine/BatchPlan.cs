using EvraFen.Core.Model;

namespace EvraFen.Core.Engine;

/// <summary>
/// A pure, deterministic, in-memory plan: one <see cref="PlannedTweak"/> per tweak, with no
/// responsibility for the actual apply loop or any persistence.
/// </summary>
/// <param name="Tweaks">One <see cref="PlannedTweak"/> per definition, including tweaks that will
/// not be applied - those are members of the plan, not silently dropped.</param>
public sealed record BatchPlan(IReadOnlyList<PlannedTweak> Tweaks)
{
    /// <summary>
    /// Only the rows a run actually applies - see <see cref="PlannedTweak.WillApply"/> - the
    /// subset an apply loop iterates instead of re-filtering <see cref="Tweaks"/> itself.
    /// </summary>
    public IEnumerable<PlannedTweak> ToApply => Tweaks.Where(t => t.WillApply);

    /// <summary>
    /// Whether a restore point was explicitly requested when this plan was built.
    /// </summary>
    public bool RestorePointRequested { get; init; }

    /// <summary>
    /// True when a restore point was requested or any tweak to apply is of the advanced tier.
    /// </summary>
    public bool RequiresRestorePoint =>
        RestorePointRequested || ToApply.Any(t => t.Definition.Tier == Tier.Advanced);

    /// <summary>
    /// Carries the session flag this plan was built with, defaulting to false.
    /// </summary>
    public bool Session { get; init; }
}
