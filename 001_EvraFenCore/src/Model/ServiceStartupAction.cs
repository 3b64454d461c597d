namespace EvraFen.Core.Model;

/// <summary>
/// Sets a Windows service's startup type, optionally with the delayed-start modifier.
/// </summary>
/// <param name="Service">Service registry key name (e.g. <c>Spooler</c>, <c>DPS</c>) —
/// the key under <c>HKLM\SYSTEM\CurrentControlSet\Services\</c>, not the display name.</param>
/// <param name="StartType">Target startup type.</param>
/// <param name="DelayedAutoStart">Optional delayed-start setting.</param>
public sealed record ServiceStartupAction(
    string Service,
    ServiceStartType StartType,
    bool? DelayedAutoStart) : ActionDefinition;
