using System.Collections.Generic;

namespace EvraFen.Core.Model;

/// <summary>
/// One registry value. A null Value deletes it. When lists the current values the change is
/// limited to; Accept lists other values also taken as satisfying.
/// </summary>
public sealed record RegistryValueAction(RegistryRoot Root, string Path, string Name, RegistryData? Value) : ActionDefinition
{
    public IReadOnlyList<RegistryData>? When { get; init; }
    public bool SatisfiedIfAbsent { get; init; }
    public IReadOnlyList<RegistryData> Accept { get; init; } = Array.Empty<RegistryData>();
    public bool IsDelete => Value is null;
}

/// <summary>
/// One <c>key=value;</c> token inside a string-list registry value. A null Value removes the token.
/// </summary>
public sealed record RegistryListTokenAction(RegistryRoot Root, string Path, string Name, string Token, string? Value)
    : ActionDefinition
{
    public bool IsRemove => Value is null;
}

/// <summary>
/// A per-user SystemParametersInfo setting, written as the whole list of values.
/// </summary>
public sealed record SystemParametersAction(SpiSetting Setting, IReadOnlyList<int> Values) : ActionDefinition;

/// <summary>
/// A flag word of a per-user SystemParametersInfo setting: the ClearMask bits are cleared, and
/// nothing is changed while any SkipIfAnyMask bit is set.
/// </summary>
public sealed record SystemParametersFlagsAction(SpiSetting Setting, uint ClearMask, uint SkipIfAnyMask) : ActionDefinition;

/// <summary>
/// High-performance GPU preference for the executables named by a list parameter.
/// </summary>
public sealed record GpuPreferenceAction(string ExecutablesParameter) : ActionDefinition;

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
