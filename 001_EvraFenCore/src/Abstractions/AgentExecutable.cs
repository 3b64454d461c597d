/*
 * Immutable value pairing an executable path with a Protected flag; as a record, it compares by
 * value.
 */
namespace EvraFen.Core.Abstractions;

public sealed record AgentExecutable(string Path, bool Protected) { }
