namespace EvraFen.Core.Model;

/// <summary>
/// Raise the display's refresh rate to the highest rate the monitor supports.
/// </summary>
public sealed record DisplayRefreshMaxAction : ActionDefinition;
