/*
 * Immutable action record holding two string parameters, for executables and priority, derived
 * from ActionDefinition.
 */
namespace EvraFen.Core.Model;

public sealed record IfeoPerfOptionsAction(string ExecutablesParameter, string PriorityParameter) : ActionDefinition;
