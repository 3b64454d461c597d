namespace EvraFen.Core.Model;

/// <summary>
/// Sets an advanced NIC property by its driver-native display keyword
/// (e.g. "Flow Control", "Receive Side Scaling").
/// </summary>
/// <param name="AdapterKind">Target NIC family.</param>
/// <param name="Keyword">Driver-native display string.</param>
/// <param name="Value">Target display value, e.g. "Rx &amp; Tx Enabled", "Disabled", "On".</param>
public sealed record NetAdapterPropertyAction(
    NetAdapterKind AdapterKind,
    string Keyword,
    string Value) : ActionDefinition;
