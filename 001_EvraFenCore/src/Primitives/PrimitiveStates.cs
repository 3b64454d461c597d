using EvraFen.Core.Abstractions;

namespace EvraFen.Core.Primitives;

/// <summary>
/// Snapshots of the list-bound and presence-bound targets. Lists compare element by element and in
/// order, like the other list snapshots; a missing target is recorded as such, never as a value.
/// </summary>
public sealed record SearchState(IReadOnlyList<SearchEntry> Entries) : PrimitiveState
{
    public bool Equals(SearchState? other) => other is not null && Entries.SequenceEqual(other.Entries);
    public override int GetHashCode() => ListHash.Of(Entries);
}

/// <summary>The PerfOptions value of one executable.</summary>
public sealed record IfeoEntry(string Executable, RegistryValueState Value);

public sealed record IfeoState(IReadOnlyList<IfeoEntry> Entries) : PrimitiveState
{
    public bool Equals(IfeoState? other) => other is not null && Entries.SequenceEqual(other.Entries);
    public override int GetHashCode() => ListHash.Of(Entries);
}

/// <summary>
/// Null when the memory agent reports no compression setting.
/// </summary>
public sealed record MemoryAgentState(bool? MemoryCompression) : PrimitiveState;

/// <summary>The MSISupported value of one PCI device.</summary>
public sealed record DeviceInterruptEntry(string InstanceId, string Description, RegistryValueState Msi);

public sealed record DeviceInterruptState(IReadOnlyList<DeviceInterruptEntry> Entries) : PrimitiveState
{
    public bool Equals(DeviceInterruptState? other) => other is not null && Entries.SequenceEqual(other.Entries);
    public override int GetHashCode() => ListHash.Of(Entries);
}

/// <summary>
/// Kind and Text are set whenever the element exists.
/// </summary>
public sealed record BcdState(bool Exists, BcdValueKind? Kind, string? Text) : PrimitiveState;

/// <summary>
/// Version is the highest installed version, null when nothing is installed. Protected marks a
/// framework or system-signed family.
/// </summary>
public sealed record AppxState(bool Installed, bool Provisioned, string? Version, bool Protected) : PrimitiveState;

/// <summary>
/// One owned QoS policy; a missing policy has no path and DSCP -1.
/// </summary>
internal sealed record QosEntry(string Executable, bool Exists, string? AppPath, int Dscp);

/// <summary>The GpuPreference token of one executable's value.</summary>
public sealed record GpuPreferenceEntry(string Executable, RegistryTokenState Value);

public sealed record GpuPreferenceState(IReadOnlyList<GpuPreferenceEntry> Entries) : PrimitiveState
{
    public bool Equals(GpuPreferenceState? other) => other is not null && Entries.SequenceEqual(other.Entries);
    public override int GetHashCode() => ListHash.Of(Entries);
}
