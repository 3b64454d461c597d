namespace EvraFen.Core.Cleaning;

using System.Collections.Generic;

/// <summary>
/// One entry in the catalogue: what to stop first and what to sweep up.
/// </summary>
/// <param name="Id">The identifier of the operation.</param>
/// <param name="BlockingProcesses">
/// Executable names that hold files this operation wants away, for example <c>csgo.exe</c>.
/// </param>
/// <param name="Targets">What to delete.</param>
/// <param name="Special">An operation that is not plain deletion, or <see cref="CleanSpecial.None" />.</param>
/// <param name="Shaders">Whether to sweep up shader caches.</param>
public sealed record CleanOperation(
    CleanOperationId Id,
    IReadOnlyList<string> BlockingProcesses,
    IReadOnlyList<CleanTarget> Targets,
    CleanSpecial Special = CleanSpecial.None,
    bool Shaders = false);
