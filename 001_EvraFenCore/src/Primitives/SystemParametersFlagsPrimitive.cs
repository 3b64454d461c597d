using System.Globalization;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using EvraFen.Shared.Guardrails;

namespace EvraFen.Core.Primitives;

/// <summary>
/// The bit-flag companion of <see cref="SystemParametersPrimitive"/> for the per-user
/// flag settings. It clears the action's <c>ClearMask</c> bits and leaves the rest of the word alone.
/// It is not applied while any <c>SkipIfAnyMask</c> bit is set. <see cref="Matches"/> compares the
/// flag values, and <c>IsTargetGone</c> is always <c>false</c>.
/// </summary>
internal sealed class SystemParametersFlagsPrimitive : IActionPrimitive
{
    private readonly SystemParametersFlagsAction _action;
    private readonly ISystemParameters _parameters;

    public SystemParametersFlagsPrimitive(SystemParametersFlagsAction action, ISystemParameters parameters, IUserContext user)
    {
        _action = action;
        _parameters = parameters;
        // The process must run as the interactive user, because the setting is per-user.
        if (user.InteractiveUserSid is null)
            Unavailable = new Reason(ReasonCode.NoInteractiveUser);
        else if (!user.ProcessIsInteractiveUser)
            Unavailable = new Reason(ReasonCode.UserContextMismatch);

        // The interactive user's SID is part of the target.
        var spi = SystemParametersPrimitive.SpiName(action.Setting);
        Target = $"spi:{user.InteractiveUserSid ?? "?"}/{spi}";
        GuardRequest = new GuardRequest(GuardTargetKind.SystemParameters, name: spi);
    }

    public ActionDefinition Definition => _action;
    public string Target { get; }
    public Reason? Unavailable { get; }
    public GuardRequest GuardRequest { get; }

    public PrimitiveState Read() => new SpiState(_parameters.Get(_action.Setting).ToArray());

    /// <summary>
    /// Any SkipIfAnyMask bit that is set blocks the change. A zero mask never blocks.
    /// </summary>
    public bool CanApply(PrimitiveState current) => (Flags(current) & _action.SkipIfAnyMask) == 0;

    public bool IsTargetGone(PrimitiveState current) => false;

    public bool IsSatisfied(PrimitiveState current) => (Flags(current) & _action.ClearMask) == 0;

    public bool Matches(PrimitiveState a, PrimitiveState b) => Flags(a) == Flags(b);

    public PrimitiveState Apply(PrimitiveState current)
    {
        // The mask is applied to the unsigned word and then cast back to int without an overflow
        // check, so a word with bit 31 set keeps that bit. For example, 0x8000000F with ClearMask
        // 0x3 becomes 0x8000000C.
        var flags = unchecked((int)(Flags(current) & ~_action.ClearMask));
        _parameters.Set(_action.Setting, new[] { flags });
        return Read();
    }

    public PrimitiveState Restore(PrimitiveState snapshot, PrimitiveState applied)
    {
        // The whole snapshot array is written back, not just the first value, so any other values
        // read with the flags are restored too.
        _parameters.Set(_action.Setting, ((SpiState)snapshot).Values);
        return Read();
    }

    public string Describe(PrimitiveState state) => $"flags 0x{Flags(state):X}";

    public string DescribeDesired() => "flags & ~0x" + _action.ClearMask.ToString("X", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only the first value counts as the flag word. The cast to uint keeps the mask arithmetic
    /// unsigned.
    /// </summary>
    private static uint Flags(PrimitiveState state) => (uint)((SpiState)state).Values[0];
}
