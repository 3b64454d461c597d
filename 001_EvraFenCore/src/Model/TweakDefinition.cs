/*
 * Holds one tweak as an immutable record. Required members must be set when the record is created.
 * Optional ones fall back to defaults: no conditions, no parameters, and auto-profile
 * participation on. The Is flags are computed from Category or Guided rather than stored, so they
 * cannot drift from those members.
 */
using System.Diagnostics.CodeAnalysis;

namespace EvraFen.Core.Model;

/// <summary>Immutable, fully described tweak — what + why + tradeoff.</summary>
public sealed record TweakDefinition
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required TweakCategory Category { get; init; }
    public required Tier Tier { get; init; }
    public required Evidence Evidence { get; init; }
    public required Impact Impact { get; init; }
    public required VerificationStatus Status { get; init; }

    // What / Why / Tradeoff — the tip itself.
    public required string What { get; init; }
    public required string Why { get; init; }
    public required string Tradeoff { get; init; }

    public required Activation Activation { get; init; }
    /// <summary>Take part in auto profiles (game-detect / balanced / idle …).
    /// Safe settings keep this; risky ones (power plan, respectful idle) set it false
    /// and stay manual — auto never grabs the power plan or an embedded system's idle.
    /// Independent of Tier: Built-in tips are all safe-to-use, but some stay manual-only here.</summary>
    public bool AutoProfile { get; init; } = true;
    public string? ExclusiveGroup { get; init; }
    public int Order { get; init; }
    /// <summary>
    /// Defaults to ConditionSet.None, so a tweak that sets no conditions holds that value instead
    /// of null.
    /// </summary>
    public ConditionSet Conditions { get; init; } = ConditionSet.None;
    public required IReadOnlyList<ActionDefinition> Actions { get; init; }
    public required IReadOnlyList<string> Sources { get; init; }
    public string? Notes { get; init; }
    /// <summary>
    /// Separate from Conditions, with the same None default, so auto-profile gating can differ from
    /// the tweak's general conditions.
    /// </summary>
    public ConditionSet? AutoProfileConditions { get; init; }
    public GuidedStep? Guided { get; init; }
    /// <summary>GPU tweaks' tunables, e.g. the SetDefaultPowerLimit wattage.
    /// Rendered as numeric fields in the Settings tile; values travel into the action's
    /// args (and, through the guided launch, into process env vars).</summary>
    public IReadOnlyList<TweakParameter> Parameters { get; init; } = Array.Empty<TweakParameter>();
    /// <summary>Optional live benchmark recipe — the settings preview offers a measured
    /// current → after score instead of the naive input estimate. Null = estimate only.</summary>
    public BenchMeasure? BenchMeasure { get; init; }
    /// <summary>
    /// Nullable and not tied to Category here; IsDetox reads only Category.
    /// </summary>
    public DetoxSeverity? Severity { get; init; }
    /// <summary>
    /// Computed on each read, so a with-expression that changes Category also changes this and the
    /// other category flags.
    /// </summary>
    public bool IsDetox => Category == TweakCategory.Detox;
    /// <summary>Debloat only — what removing the item costs being changed back
    /// (see <see cref="EvraFen.Core.Model.DebloatLevel"/>).</summary>
    public DebloatLevel? DebloatLevel { get; init; }
    public bool IsDebloat => Category == TweakCategory.Debloat;
    public bool IsSession => Category == TweakCategory.Session;
    /// <summary>
    /// True whenever a guided step is set, whatever the Category.
    /// </summary>
    public bool IsGuided => Guided != null;
}
