/*
 * Immutable value holding a task's executable, arguments, user SID and XML text.
 */
namespace EvraFen.Core.Abstractions;

public sealed record AgentTaskInfo(string Executable, string Arguments, string UserSid, string Xml) { }
