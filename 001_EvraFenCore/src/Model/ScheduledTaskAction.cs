/*
 * Immutable action record pairing a task path string with an enabled flag.
 */
namespace EvraFen.Core.Model;

public sealed record ScheduledTaskAction(string TaskPath, bool Enabled) : ActionDefinition;
