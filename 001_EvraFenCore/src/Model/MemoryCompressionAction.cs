/*
 * Immutable ActionDefinition record carrying a single enabled flag, compared by value like any
 * record.
 */
namespace EvraFen.Core.Model;

public sealed record MemoryCompressionAction(bool Enabled) : ActionDefinition;
