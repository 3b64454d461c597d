using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using EvraFen.Shared.Guardrails;

namespace EvraFen.Core.Primitives;

/// <summary>
/// The start type of one service, and its delayed-start flag when the action names one. A service
/// that does not exist is never created: the target is gone. Whether it runs is read but never
/// compared or changed.
/// </summary>
internal sealed class ServiceStartupPrimitive(ServiceStartupAction action, IServiceManager services) : IActionPrimitive
{
    public ActionDefinition Definition => action;

    public string Target { get; } = "svc:" + action.Service;

    public Reason? Unavailable => null;

    public GuardRequest GuardRequest { get; } =
        new(GuardTargetKind.Service, action.Service) { Value = action.StartType.ToString() };

    public PrimitiveState Read()
    {
        var config = services.Query(action.Service);
        return new ServiceState(config is not null, config?.StartType, config?.DelayedAutoStart, config?.Running);
    }

    public bool CanApply(PrimitiveState current) => ((ServiceState)current).Exists;

    public bool IsTargetGone(PrimitiveState current) => !CanApply(current);

    /// <summary>
    /// Without a delayed flag in the action, the current flag is left as it is and not compared.
    /// </summary>
    public bool IsSatisfied(PrimitiveState current)
    {
        var s = (ServiceState)current;
        return s.Exists && s.StartType == action.StartType
            && (action.DelayedAutoStart is null || s.DelayedAutoStart == action.DelayedAutoStart);
    }

    public bool Matches(PrimitiveState a, PrimitiveState b)
    {
        ServiceState x = (ServiceState)a, y = (ServiceState)b;
        return x.Exists == y.Exists && x.StartType == y.StartType && x.DelayedAutoStart == y.DelayedAutoStart;
    }

    public PrimitiveState Apply(PrimitiveState current)
    {
        var s = (ServiceState)current;
        services.SetStartType(action.Service, action.StartType, action.DelayedAutoStart ?? s.DelayedAutoStart ?? false);
        return Read();
    }

    /// <summary>
    /// A service absent in the snapshot, or removed since, is left alone.
    /// </summary>
    public PrimitiveState Restore(PrimitiveState snapshot, PrimitiveState applied)
    {
        var snap = (ServiceState)snapshot;
        if (snap.StartType is { } startType && services.Query(action.Service) is not null)
            services.SetStartType(action.Service, startType, snap.DelayedAutoStart ?? false);
        return Read();
    }

    public string Describe(PrimitiveState state)
    {
        var s = (ServiceState)state;
        return s.Exists ? s.StartType + (s.DelayedAutoStart == true ? " (delayed)" : string.Empty) : PrimitiveText.Absent;
    }

    public string DescribeDesired() => action.StartType + (action.DelayedAutoStart == true ? " (delayed)" : string.Empty);
}
