using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using EvraFen.Shared.Guardrails;

namespace EvraFen.Core.Primitives;

/// <summary>
/// A per-user SystemParametersInfo setting, written as the whole list of values the action
/// names. Restore writes back the snapshotted list. A setting that cannot be read (an empty list)
/// has nothing to restore to, so it is not applied.
/// </summary>
internal sealed class SystemParametersPrimitive : IActionPrimitive
{
    private readonly SystemParametersAction _action;
    private readonly ISystemParameters _parameters;

    public SystemParametersPrimitive(SystemParametersAction action, ISystemParameters parameters, IUserContext user)
    {
        _action = action;
        _parameters = parameters;
        // The setting is per-user, so the process must run as the interactive user.
        if (user.InteractiveUserSid is null)
            Unavailable = new Reason(ReasonCode.NoInteractiveUser);
        else if (!user.ProcessIsInteractiveUser)
            Unavailable = new Reason(ReasonCode.UserContextMismatch);

        var spi = SpiName(action.Setting);
        Target = $"spi:{user.InteractiveUserSid ?? "?"}/{spi}";
        GuardRequest = new GuardRequest(GuardTargetKind.SystemParameters, spi);
    }

    public ActionDefinition Definition => _action;
    public string Target { get; }
    public Reason? Unavailable { get; }
    public GuardRequest GuardRequest { get; }

    /// <summary>The catalog's name of a setting, e.g. <c>SPI_SETMOUSE</c>.</summary>
    public static string SpiName(SpiSetting setting) => setting switch
    {
        SpiSetting.Mouse => "SPI_SETMOUSE",
        SpiSetting.MinAnimate => "SPI_SETANIMATION",
        SpiSetting.MenuAnimation => "SPI_SETMENUANIMATION",
        SpiSetting.TooltipAnimation => "SPI_SETTOOLTIPANIMATION",
        SpiSetting.ComboBoxAnimation => "SPI_SETCOMBOBOXANIMATION",
        SpiSetting.ListBoxSmoothScrolling => "SPI_SETLISTBOXSMOOTHSCROLLING",
        SpiSetting.ClientAreaAnimation => "SPI_SETCLIENTAREAANIMATION",
        SpiSetting.CursorShadow => "SPI_SETCURSORSHADOW",
        SpiSetting.DropShadow => "SPI_SETDROPSHADOW",
        SpiSetting.MenuShowDelay => "SPI_SETMENUSHOWDELAY",
        SpiSetting.StickyKeys => "SPI_SETSTICKYKEYS",
        SpiSetting.FilterKeys => "SPI_SETFILTERKEYS",
        SpiSetting.ToggleKeys => "SPI_SETTOGGLEKEYS",
        _ => throw new ArgumentOutOfRangeException(nameof(setting), setting, null),
    };

    public PrimitiveState Read() => new SpiState(_parameters.Get(_action.Setting).ToArray());

    public bool CanApply(PrimitiveState current) => ((SpiState)current).Values.Count > 0;

    public bool IsTargetGone(PrimitiveState current) => false;

    public bool IsSatisfied(PrimitiveState current) => ((SpiState)current).Values.SequenceEqual(_action.Values);

    /// <summary>SpiState equality compares the values in order.</summary>
    public bool Matches(PrimitiveState a, PrimitiveState b) => a == b;

    public PrimitiveState Apply(PrimitiveState current)
    {
        _parameters.Set(_action.Setting, _action.Values);
        return Read();
    }

    public PrimitiveState Restore(PrimitiveState snapshot, PrimitiveState applied)
    {
        _parameters.Set(_action.Setting, ((SpiState)snapshot).Values);
        return Read();
    }

    public string Describe(PrimitiveState state)
    {
        var values = ((SpiState)state).Values;
        return values.Count == 0 ? PrimitiveText.Absent : string.Join(", ", values);
    }

    public string DescribeDesired() => string.Join(", ", _action.Values);
}
