/*
 * Models the per-user logon task that runs the agent executable with --agent as one action
 * primitive. Read takes a snapshot of the task as an AgentTaskState, and IsSatisfied compares that
 * snapshot with the wanted executable, argument and interactive user. Apply registers the task and
 * Restore puts back an earlier snapshot. All access goes through IAgentTask, and Apply and Restore
 * reread afterwards so callers get the state actually left behind.
 */
using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using EvraFen.Shared.Guardrails;

namespace EvraFen.Core.Primitives;

// A setting's logon task: <Exec> = the agent executable, <Arguments> = "--agent",
// <UserId> = the interactive user's SID.
sealed class AgentTaskPrimitive : IActionPrimitive
{
    public const string AgentArgument = "--agent";

    private readonly AgentLogonTaskAction _action;
    private readonly IAgentTask _task;
    private readonly IUserContext _user;

    public AgentTaskPrimitive(AgentLogonTaskAction action, IAgentTask task, IUserContext user)
    {
        _action = action;
        _task = task;
        _user = user;
        Target = @"agenttask:\EVRAFEN Agent";
        var executable = task.Executable;
        GuardRequest = new GuardRequest(GuardTargetKind.AgentTask, @"\EVRAFEN Agent") { Value = executable?.Path };
        // Checks run in order and the first failure wins: a missing executable, then one that is
        // not Protected, then no interactive user SID. Null means the action can run.
        Unavailable = executable is null
            ? new Reason(ReasonCode.AgentExecutableMissing)
            : !executable.Protected
                ? new Reason(ReasonCode.AgentExecutableUnsafe, executable.Path)
                : user.InteractiveUserSid is null
                    ? new Reason(ReasonCode.NoInteractiveUser)
                    : null;
    }

    public ActionDefinition Definition => _action;
    public string Target { get; }
    public Reason? Unavailable { get; }
    public GuardRequest GuardRequest { get; }

    public PrimitiveState Read()
    {
        var info = _task.Read();
        return info is null
            ? new AgentTaskState(false, null, null, null, null)
            : new AgentTaskState(true, info.Executable, info.Arguments, info.UserSid, info.Xml);
    }

    public bool CanApply(PrimitiveState current) => true;

    public bool IsTargetGone(PrimitiveState current) => false;

    public bool IsSatisfied(PrimitiveState current)
    {
        // Only the executable path, argument and SID are compared; the stored XML is not, so a
        // task whose other settings differ still counts as satisfied. Path and SID ignore case,
        // while the argument must match exactly.
        return current is AgentTaskState { Exists: true } state
            && string.Equals(state.Executable, _task.Executable?.Path, StringComparison.OrdinalIgnoreCase)
            && string.Equals(state.Arguments, AgentArgument, StringComparison.Ordinal)
            && string.Equals(state.UserSid, _user.InteractiveUserSid, StringComparison.OrdinalIgnoreCase);
    }

    public bool Matches(PrimitiveState a, PrimitiveState b)
    {
        var left = (AgentTaskState)a;
        var right = (AgentTaskState)b;
        // Two absent states match whatever their other fields hold. The casts throw if either
        // state is not an AgentTaskState.
        return left.Exists == right.Exists
            && (!left.Exists
                || (string.Equals(left.Executable, right.Executable, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(left.Arguments, right.Arguments, StringComparison.Ordinal)
                    && string.Equals(left.UserSid, right.UserSid, StringComparison.OrdinalIgnoreCase)));
    }

    public PrimitiveState Apply(PrimitiveState current)
    {
        // The current state is not consulted: the task is registered for the interactive SID and
        // then reread, so the result is what the scheduler now holds.
        _task.Register(_user.InteractiveUserSid);
        return Read();
    }

    public PrimitiveState Restore(PrimitiveState snapshot, PrimitiveState applied)
    {
        var previous = (AgentTaskState)snapshot;
        // Re-register the previous definition, or remove a task that did not exist before.
        if (previous.Exists)
        {
            // The saved XML brings back the earlier definition as a whole, including settings that
            // IsSatisfied does not look at.
            _task.Restore(previous.Xml);
        }
        else if (_task.Read() is not null)
        {
            _task.Delete();
        }

        return Read();
    }

    public string Describe(PrimitiveState state)
    {
        var task = (AgentTaskState)state;
        // For example, an executable P with arguments --agent and SID S prints as "P" --agent (S);
        // when the SID is null, the parenthesised part is dropped.
        return task is { Exists: false }
            ? "(absent)"
            : $"\"{task.Executable}\" {task.Arguments}{(task.UserSid is null ? string.Empty : " (" + task.UserSid + ")")}";
    }

    public string DescribeDesired() => $"\"{_task.Executable?.Path}\" {AgentArgument}";
}
