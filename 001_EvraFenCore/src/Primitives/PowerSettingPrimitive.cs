using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using EvraFen.Shared.Guardrails;

namespace EvraFen.Core.Primitives;

/// <summary>
/// One power setting's value index in one plan. Absence is a state of its own: a missing plan or
/// value is recorded as such, and restoring an absent value writes nothing rather than conjuring one.
/// </summary>
internal sealed partial class PowerSettingPrimitive(
    PowerSettingAction action,
    IPowerManagement power,
    Guid scheme) : IActionPrimitive
{
    public Guid Scheme { get; } = scheme;

    public ActionDefinition Definition => action;

    /// <summary>
    /// The plan guid is part of the target, so a setting bound to the active plan at apply time
    /// records which plan that was.
    /// </summary>
    public string Target { get; } = FormatTarget(scheme, action.Subgroup, action.Setting, action.Side);

    public Reason? Unavailable => null;

    public GuardRequest GuardRequest { get; } = new(GuardTargetKind.PowerSetting, action.Setting.ToString());

    /// <summary>The target names the plan, subgroup, setting and side, never the value.</summary>
    public static string FormatTarget(Guid scheme, Guid subgroup, Guid setting, PowerSide side) =>
        $"pwr:{scheme:D}/{subgroup:D}/{setting:D}/{side}";

    public PrimitiveState Read()
    {
        // The value is read only when the plan exists; otherwise both the flag and the value
        // record absence.
        bool exists = power.SchemeExists(Scheme);
        return new PowerSettingState(
            Scheme,
            exists,
            exists ? power.ReadValue(Scheme, action.Subgroup, action.Setting, action.Side) : null);
    }

    /// <summary>
    /// A missing plan or a value that cannot be read is not created by apply.
    /// </summary>
    public bool CanApply(PrimitiveState current) =>
        current is PowerSettingState { SchemeExists: true, Value: not null };

    /// <summary>
    /// Gone exactly when apply is refused.
    /// </summary>
    public bool IsTargetGone(PrimitiveState current) => !CanApply(current);

    public bool IsSatisfied(PrimitiveState current) => ((PowerSettingState)current).Value == action.Value;

    public bool Matches(PrimitiveState a, PrimitiveState b)
    {
        PowerSettingState sa = (PowerSettingState)a, sb = (PowerSettingState)b;
        // Drift compares presence and value only; the scheme guid is fixed per instance.
        return sa.SchemeExists == sb.SchemeExists && sa.Value == sb.Value;
    }

    public PrimitiveState Apply(PrimitiveState current)
    {
        Write(action.Value);
        return Read();
    }

    public PrimitiveState Restore(PrimitiveState snapshot, PrimitiveState applied)
    {
        // A null snapshot value means it was absent, so nothing is written, and a deleted plan is
        // left alone.
        if (((PowerSettingState)snapshot).Value is { } value && power.SchemeExists(Scheme))
            Write(value);
        return Read();
    }

    public string Describe(PrimitiveState state)
    {
        PowerSettingState s = (PowerSettingState)state;
        return s.SchemeExists ? (s.Value is null ? "(absent)" : $"{action.Side} = {s.Value}") : "(absent) (plan)";
    }

    public string DescribeDesired() => $"{action.Side} = {action.Value}";

    /// <summary>
    /// Writes the value and, when the plan is the active one, re-activates it so the change takes effect.
    /// </summary>
    private void Write(uint value)
    {
        power.WriteValue(Scheme, action.Subgroup, action.Setting, action.Side, value);
        // Re-setting the active scheme is what makes a value written to the current plan take
        // effect.
        if (power.GetActiveScheme() == Scheme)
            power.SetActiveScheme(Scheme);
    }
}
