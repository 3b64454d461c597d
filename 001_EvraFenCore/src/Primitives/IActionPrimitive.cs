/*
 * Defines the contract each target kind implements. Read captures state, the predicates decide
 * availability, completion and equality of two states, Apply moves the target toward the desired
 * state and Restore returns it to a snapshot. Implementations shown here end Apply and Restore by
 * reading again. RequiresConfirmation and GuidedRevertUri have defaults that an implementer may
 * replace.
 */
using EvraFen.Core.Model;
using EvraFen.Shared.Guardrails;

namespace EvraFen.Core.Primitives;

/// <summary>
/// The concrete primitives. Observation (<see cref="Read"/>), convergence
/// (applying, until the observation shows the state actually changed) and
/// reversion (<see cref="Restore"/>) are one and the same object so the three
/// cannot drift apart.
/// </summary>
internal interface IActionPrimitive
{
    /// <summary>
    /// The action this primitive was built from, returned as is.
    /// </summary>
    ActionDefinition Definition { get; }

    /// <summary>Stable identity of the controlled state, e.g. "power:activescheme".</summary>
    string Target { get; }

    /// <summary>The definition's parameters are invalid; the action can never run.</summary>
    Reason? Unavailable { get; }

    /// <summary>Representative guardrail request for the action's writes.</summary>
    GuardRequest GuardRequest { get; }

    /// <summary>Wholesale destructive actions also need an interactive "Yes" (engine-level).</summary>
    bool RequiresConfirmation => false;

    /// <summary>
    /// Must reflect the live system on every call; Apply and Restore both end with a fresh Read so
    /// that verification sees real state.
    /// </summary>
    PrimitiveState Read();

    /// <summary>False when the state is absent and must not be created.</summary>
    bool CanApply(PrimitiveState current);

    /// <summary>State is absent: apply unnecessary, revert nothing to restore.</summary>
    bool IsTargetGone(PrimitiveState current);

    /// <summary>
    /// True when the observation already equals the desired value, so the engine can skip Apply.
    /// </summary>
    bool IsSatisfied(PrimitiveState current);

    /// <summary>Same state, compared the way verification must compare it.</summary>
    bool Matches(PrimitiveState a, PrimitiveState b);

    /// <summary>
    /// Drive the state to the desired value. May throw on a failed write.
    /// </summary>
    PrimitiveState Apply(PrimitiveState current);

    /// <summary>Return to <paramref name="snapshot"/> while the state still equals <paramref name="applied"/>.</summary>
    PrimitiveState Restore(PrimitiveState snapshot, PrimitiveState applied);

    /// <summary>
    /// Human-readable form of a state, used in plans and reports.
    /// </summary>
    string Describe(PrimitiveState state);

    /// <summary>
    /// Human-readable form of the target value, shown next to Describe output.
    /// </summary>
    string DescribeDesired();

    /// <summary>
    /// Optional user-facing destination for a change that cannot be reversed
    /// fully unattended. The frontend may render it as an explicit button or
    /// ignore it in lower disclosure modes.
    /// </summary>
    string? GuidedRevertUri(PrimitiveState snapshot) => null;
}
