/*
 * Holds one timestamped agent event with its code and string arguments.
 */
namespace EvraFen.Core.Engine;

public sealed record AgentEvent(DateTimeOffset At, AgentEventCode Code, IReadOnlyList<string> Args);
