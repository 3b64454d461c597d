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
/// A primitive knows how to read, apply and restore one kind of target.
/// The coordinator knows about journals and policies; the primitive knows
/// about its target.
/// </summary>
internal interface IActionPrimitive
{
    ActionDefinition Definition { get; }
    string Target { get; }
    /// <summary>
    /// A non-null reason means the primitive cannot act on its target as configured.
    /// </summary>
    Reason? Unavailable { get; }
    GuardRequest GuardRequest { get; }
    /// <summary>
    /// Whether applying needs the user's confirmation before it runs.
    /// </summary>
    public bool RequiresConfirmation => false;

    PrimitiveState Read();
    bool CanApply(PrimitiveState current);
    bool IsTargetGone(PrimitiveState current);
    /// <summary>
    /// Whether the target already is in the desired state.
    /// </summary>
    bool IsSatisfied(PrimitiveState current);
    /// <summary>
    /// This decides whether two states count as equal, so each implementation chooses which fields
    /// take part.
    /// </summary>
    bool Matches(PrimitiveState a, PrimitiveState b);
    /// <returns>New state.</returns>
    PrimitiveState Apply(PrimitiveState current);
    /// <summary>
    /// Both the snapshot and the state after apply are passed, so an implementation can tell its
    /// own writes apart from changes made later by others.
    /// </summary>
    PrimitiveState Restore(PrimitiveState snapshot, PrimitiveState applied);
    string Describe(PrimitiveState state);
    string DescribeDesired();
    /// <summary>
    /// A page that guides restoring <c>snapshot</c> by hand; <c>null</c> when
    /// there is none.
    /// </summary>
    string? GuidedRevertUri(PrimitiveState snapshot) => null;
}
