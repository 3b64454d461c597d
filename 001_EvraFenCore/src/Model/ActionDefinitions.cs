using System.Collections.Generic;

namespace EvraFen.Core.Model;

/// <summary>
/// DSCP is a six-bit field, so meaningful values are 0 to 63.
/// </summary>
public sealed record QosDscpAction(string ExecutablesParameter, int Dscp) : ActionDefinition;

public sealed record BcdElementAction(string Element) : ActionDefinition
{
    public IReadOnlyList<string>? When { get; init; }
}

public sealed record AppxPackageAction(string Family, string ProductId) : ActionDefinition;

/// <summary>
/// Has no parameters; the record type alone identifies the action.
/// </summary>
public sealed record AgentLogonTaskAction : ActionDefinition;
