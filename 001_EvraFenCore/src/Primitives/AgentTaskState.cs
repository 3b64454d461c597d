/*
 * Primitive state: whether the item exists, plus its executable, arguments, user SID and XML.
 */
namespace EvraFen.Core.Primitives;

public sealed record AgentTaskState(
    bool Exists,
    string? Executable,
    string? Arguments,
    string? UserSid,
    string? Xml) : PrimitiveState;
