/*
 * Wraps the memory manager's page-compression switch as an action primitive. Read turns the
 * agent's nullable flag into a MemoryAgentState, and the check, Apply, Restore and Describe
 * members cast their state argument back to that type, so they accept only states of that kind.
 * Apply and Restore write through the agent and then read again, so the state they return is what
 * the agent reports after the write, not the value that was requested.
 */
using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using EvraFen.Shared.Guardrails;

namespace EvraFen.Core.Primitives;

/// <summary>
/// The memory manager's page-compression setting, as a primitive. Its state is three-way
/// (enabled, disabled, absent); an absent setting counts as the target being gone.
/// </summary>
internal sealed class MemoryCompressionPrimitive : IActionPrimitive
{
    private MemoryCompressionAction _action;
    private IMemoryAgent _agent;
    public MemoryCompressionPrimitive(MemoryCompressionAction action, IMemoryAgent agent) { _action = action; _agent = agent; GuardRequest = new GuardRequest(GuardTargetKind.MemoryAgent, "MemoryCompression"); }
    public ActionDefinition Definition { get { return _action; } }
    public string Target { get { return "mmagent:memorycompression"; } }
    public Reason? Unavailable { get { return null; } }
    public GuardRequest GuardRequest { get; }
    public PrimitiveState Read() { return new MemoryAgentState(_agent.MemoryCompression()); }
    public bool CanApply(PrimitiveState current) { return ((MemoryAgentState)current).MemoryCompression.HasValue; }
    public bool IsTargetGone(PrimitiveState current) { return !((MemoryAgentState)current).MemoryCompression.HasValue; }
    /// <summary>
    /// A null reading never equals the desired bool, so an absent setting never counts as
    /// satisfied. With Enabled true, a reading of true satisfies and a reading of false does not.
    /// </summary>
    public bool IsSatisfied(PrimitiveState current) { return ((MemoryAgentState)current).MemoryCompression == _action.Enabled; }
    public bool Matches(PrimitiveState a, PrimitiveState b) { return ((MemoryAgentState)a).MemoryCompression == ((MemoryAgentState)b).MemoryCompression; }
    public PrimitiveState Apply(PrimitiveState current) { _agent.SetMemoryCompression(_action.Enabled); return Read(); }
    /// <summary>
    /// When the snapshot was taken with the setting absent, nothing is written, and the current
    /// reading is returned as it stands.
    /// </summary>
    public PrimitiveState Restore(PrimitiveState snapshot, PrimitiveState applied) { bool? compression = ((MemoryAgentState)snapshot).MemoryCompression; if (compression.HasValue) { bool restore_compression = compression.GetValueOrDefault(); _agent.SetMemoryCompression(restore_compression); } return Read(); }
    public string Describe(PrimitiveState state) { bool? compression = ((MemoryAgentState)state).MemoryCompression; return compression.HasValue ? compression.GetValueOrDefault() ? "enabled" : "disabled" : "(absent)"; }
    public string DescribeDesired()
    {
        if (!_action.Enabled) return "disabled";
        return "enabled";
    }
}
