using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using EvraFen.Shared.Guardrails;

namespace EvraFen.Core.Primitives;

/// <summary>
/// The enabled flag of one scheduled task. A task that does not exist is never created: the
/// target is gone.
/// </summary>
internal sealed class ScheduledTaskPrimitive(ScheduledTaskAction action, ITaskScheduler tasks) : IActionPrimitive
{
    public ActionDefinition Definition => action;

    public string Target { get; } = "task:" + action.TaskPath;

    public Reason? Unavailable => null;

    public GuardRequest GuardRequest { get; } =
        new(GuardTargetKind.ScheduledTask, action.TaskPath) { Value = action.Enabled ? "true" : "false" };

    public PrimitiveState Read()
    {
        var enabled = tasks.GetEnabled(action.TaskPath);
        return new TaskState(enabled is not null, enabled);
    }

    public bool CanApply(PrimitiveState current) => ((TaskState)current).Exists;

    public bool IsTargetGone(PrimitiveState current) => !CanApply(current);

    public bool IsSatisfied(PrimitiveState current) => ((TaskState)current).Enabled == action.Enabled;

    public bool Matches(PrimitiveState a, PrimitiveState b) => a == b;

    public PrimitiveState Apply(PrimitiveState current)
    {
        tasks.SetEnabled(action.TaskPath, action.Enabled);
        return Read();
    }

    /// <summary>
    /// A task absent in the snapshot, or removed since, is left alone.
    /// </summary>
    public PrimitiveState Restore(PrimitiveState snapshot, PrimitiveState applied)
    {
        if (((TaskState)snapshot).Enabled is { } enabled && tasks.GetEnabled(action.TaskPath) is not null)
            tasks.SetEnabled(action.TaskPath, enabled);
        return Read();
    }

    public string Describe(PrimitiveState state) => ((TaskState)state).Enabled switch
    {
        true => "enabled",
        false => "disabled",
        null => PrimitiveText.Absent,
    };

    public string DescribeDesired() => action.Enabled ? "enabled" : "disabled";
}
