namespace EvraFen.Core.Model;

/// <summary>
/// An action that delegates a single device-interrupt setting to <c>GpuIrqTuner</c> /
/// <c>DpcLatencyTuner</c> via `galroza advise`. Occupies the “a specific non-storage hardware device
/// interrupt” cell of the action matrix (<c>01-taxonomy.md §9</c>).
/// </summary>
public sealed record DeviceInterruptAction(DeviceKind Device) : ActionDefinition;
