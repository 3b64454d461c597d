namespace EvraFen.Core.Model;

/// <summary>
/// Invokes a Windows power-scheme operation.
/// </summary>
/// <param name="Operation">The power-scheme operation to run.</param>
/// <param name="Scheme">Scheme GUID the operation works on.</param>
/// <param name="Name">Friendly display name of the scheme.</param>
public sealed record PowerSchemeAction(
    PowerSchemeOperation Operation,
    Guid Scheme,
    string? Name) : ActionDefinition;
