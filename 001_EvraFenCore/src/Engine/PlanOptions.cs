namespace EvraFen.Core.Engine;

/// <summary>
/// Optional instructions for planning: <see cref="Parameters"/> only influences what each
/// planned tweak's own <c>Parameters</c> dictionary resolves to, and
/// <see cref="RequireRestorePoint"/>/<see cref="Session"/> only influence the matching flags
/// of the resulting <see cref="BatchPlan"/>. Immutable; build a new instance from
/// <see cref="PlanOptions.Default"/> rather than mutating a shared one.
/// </summary>
public sealed record PlanOptions
{
    /// <summary>
    /// Outer key selects a tweak and inner dictionary holds its questionnaire values. Starts as an
    /// empty, non-null dictionary, so a lookup simply misses rather than failing on null.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Parameters { get; init; }
        = new Dictionary<string, IReadOnlyDictionary<string, string>>();

    /// <summary>
    /// Requests restore-point protection for the resulting plan.
    /// </summary>
    public bool RequireRestorePoint { get; init; }

    /// <summary>
    /// The session flag carried into the resulting plan.
    /// </summary>
    public bool Session { get; init; }

    /// <summary>
    /// Internal only, so only this assembly can bypass condition checks while planning.
    /// </summary>
    internal bool IgnoreConditions { get; init; }

    /// <summary>
    /// One shared instance, safe to share because every property is init-only. Derive variations
    /// with a with-expression.
    /// </summary>
    public static PlanOptions Default { get; } = new();

    /// <summary>
    /// A shared, non-null, empty dictionary defined exactly once so the no-values path never
    /// allocates a fresh empty dictionary per tweak.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> NoValues { get; } =
        new Dictionary<string, string>();
}
