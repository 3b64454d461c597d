/*
 * Immutable records describe the observed state of each kind of system setting, all deriving from
 * one abstract base so they can be stored and compared uniformly. Records give value equality for
 * free; only the list-holding SPI state overrides it.
 */
using System.Text.Json.Serialization;
using EvraFen.Core.Model;

namespace EvraFen.Core.Primitives;

/// <summary>
/// Each subtype is written with a "t" discriminator, e.g. a registry value becomes {"t":"reg",...};
/// a new state record must be registered here, or serializing it through the base type is not
/// supported.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "t")]
[JsonDerivedType(typeof(RegistryValueState), "reg")]
[JsonDerivedType(typeof(RegistryTokenState), "regtoken")]
[JsonDerivedType(typeof(SpiState), "spi")]
[JsonDerivedType(typeof(ServiceState), "svc")]
[JsonDerivedType(typeof(PowerSchemeState), "pwrscheme")]
[JsonDerivedType(typeof(PowerSettingState), "pwr")]
[JsonDerivedType(typeof(TaskState), "task")]
[JsonDerivedType(typeof(DisplayState), "display")]
[JsonDerivedType(typeof(NetPropertyState), "nic")]
[JsonDerivedType(typeof(DnsState), "dns")]
[JsonDerivedType(typeof(StartupState), "startup")]
[JsonDerivedType(typeof(SearchState), "search")]
[JsonDerivedType(typeof(IfeoState), "ifeo")]
[JsonDerivedType(typeof(MemoryAgentState), "mmagent")]
[JsonDerivedType(typeof(DeviceInterruptState), "dev")]
[JsonDerivedType(typeof(BcdState), "bcd")]
[JsonDerivedType(typeof(AppxState), "appx")]
[JsonDerivedType(typeof(AgentTaskState), "agenttask")]
[JsonDerivedType(typeof(QosState), "qos")]
[JsonDerivedType(typeof(GpuPreferenceState), "gpupref")]
public abstract record PrimitiveState;

public sealed record RegistryValueState(
    bool KeyExists, bool ValueExists, RegistryData? Data, string? FirstMissingKey)
    : PrimitiveState;

public sealed record RegistryTokenState(
    bool KeyExists, bool ValueExists, RegistryKind? Kind, string? FullValue,
    bool TokenExists, string? TokenValue, string? FirstMissingKey)
    : PrimitiveState;

public sealed record SpiState(IReadOnlyList<int> Values) : PrimitiveState
{
    /// <summary>
    /// Default record equality would compare the list by reference; this compares elements in
    /// order, so [1,2] equals another [1,2] but not [2,1].
    /// </summary>
    public bool Equals(SpiState? other) =>
        other is not null && Values.SequenceEqual(other.Values);
    public override int GetHashCode()
    {
        // Hashes the same elements in the same order as Equals, so equal states get equal hash
        // codes.
        var hash = new HashCode();
        foreach (var v in Values) hash.Add(v);
        return hash.ToHashCode();
    }
}

public sealed record ServiceState(
    bool Exists, ServiceStartType? StartType, bool? DelayedAutoStart, bool? Running)
    : PrimitiveState;

public sealed record PowerSchemeState(Guid Active, Guid? Created) : PrimitiveState;

public sealed record PowerSettingState(Guid Scheme, bool SchemeExists, uint? Value)
    : PrimitiveState;

public sealed record TaskState(bool Exists, bool? Enabled) : PrimitiveState;
