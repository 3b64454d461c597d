/*
 * Immutable process id and name pair; two instances with equal fields compare equal.
 */
namespace EvraFen.Core.Abstractions;

public sealed record RunningProcess(uint ProcessId, string Name) { }
