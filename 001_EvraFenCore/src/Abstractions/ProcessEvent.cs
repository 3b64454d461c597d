/*
 * Immutable value carrying a process id and name with a Started flag, compared by value.
 */
namespace EvraFen.Core.Abstractions;

public sealed record ProcessEvent(bool Started, uint ProcessId, string Name) { }
