using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using EvraFen.Shared.Guardrails;

namespace EvraFen.Core.Primitives;

/// <summary>
/// The active power scheme, activated by its well-known GUID or created from a registered scheme
/// and activated. Undo re-activates the snapshotted scheme and deletes what the step added;
/// only schemes the step created are deleted, never one that pre-existed.
/// </summary>
internal sealed class PowerSchemePrimitive(
    PowerSchemeAction action,
    IPowerManagement power) : IActionPrimitive
{
    public static readonly Guid Balanced = new("381b4222-f694-41f0-9685-ff5bb260df2e");

    public ActionDefinition Definition => action;

    public string Target => "pwrscheme:active";

    public Reason? Unavailable => null;

    public GuardRequest GuardRequest { get; } = new(GuardTargetKind.PowerScheme, action.Operation.ToString());

    public PrimitiveState Read() => new PowerSchemeState(power.GetActiveScheme(), null);

    public bool CanApply(PrimitiveState current) => power.SchemeExists(action.Scheme);

    public bool IsTargetGone(PrimitiveState current) => false;

    /// <summary>
    /// Activating is satisfied by the scheme itself. Creating is satisfied by an active scheme of
    /// the expected name.
    /// </summary>
    public bool IsSatisfied(PrimitiveState current)
    {
        Guid active = ((PowerSchemeState)current).Active;
        // Both operations count as satisfied when the source scheme itself is active.
        if (active == action.Scheme)
            return true;
        return action.Operation == PowerSchemeOperation.DuplicateAndActivate &&
               string.Equals(power.GetSchemeName(active), action.Name, System.StringComparison.Ordinal);
    }

    /// <summary>The Created guid is execution bookkeeping, never part of drift.</summary>
    public bool Matches(PrimitiveState a, PrimitiveState b) =>
        ((PowerSchemeState)a).Active == ((PowerSchemeState)b).Active;

    public PrimitiveState Apply(PrimitiveState current)
    {
        if (action.Operation == PowerSchemeOperation.Activate)
        {
            power.SetActiveScheme(action.Scheme);
            return Read();
        }

        // The copy carries the catalog's name, so a later restore can recognise it.
        Guid created = power.DuplicateScheme(action.Scheme, action.Name);
        try
        {
            power.SetActiveScheme(created);
        }
        catch
        {
            power.DeleteScheme(created);
            throw;
        }

        // The created guid is returned in the state so Restore can delete exactly this copy.
        return new PowerSchemeState(power.GetActiveScheme(), created);
    }

    public PrimitiveState Restore(PrimitiveState snapshot, PrimitiveState applied)
    {
        Guid before = ((PowerSchemeState)snapshot).Active;
        Guid active = power.GetActiveScheme();
        Guid? created = (applied as PowerSchemeState)?.Created;

        // The run may have died after the scheme was created but before Apply returned it, so no
        // created guid was recorded. A newly active scheme of the expected name is then this
        // step's orphan and follows the same delete rule as created schemes.
        if (created is null && action.Operation == PowerSchemeOperation.DuplicateAndActivate &&
            active != before && string.Equals(power.GetSchemeName(active), action.Name, System.StringComparison.Ordinal))
            created = active;

        // Falls back to the Balanced scheme when the snapshotted one no longer exists, so some
        // scheme always ends up active before any deletion.
        power.SetActiveScheme(power.SchemeExists(before) ? before : Balanced);

        // The guid != before check keeps a pre-existing scheme from being deleted, even if the
        // name heuristic above picked it.
        if (created is { } guid && guid != before && power.SchemeExists(guid))
            power.DeleteScheme(guid);

        return Read();
    }

    public string Describe(PrimitiveState state)
    {
        Guid active = ((PowerSchemeState)state).Active;
        string? name = power.GetSchemeName(active);
        return name is null ? active.ToString() : $"{name} {{{active}}}";
    }

    /// <summary>The scheme that would be in effect: the named copy to create, or the GUID to activate.</summary>
    public string DescribeDesired() => action.Operation == PowerSchemeOperation.Activate
        ? power.GetSchemeName(action.Scheme) ?? action.Scheme.ToString()
        : $"{action.Name} <- {{{action.Scheme}}}";
}
