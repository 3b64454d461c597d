using System.Collections.Generic;
using System.Linq;

namespace EvraFen.Core.Cleaning;

/// <summary>
/// Outcome of one <see cref="CleanOperationId"/> attempt.
/// </summary>
public sealed record CleanResult(
    CleanOperationId Id,
    CleanStatus      Status,
    long             BytesFreed,
    int              FilesDeleted,
    int              FilesInUse,
    string?          Error = null);

/// <summary>
/// Outcome of a cleanup run, with one result per operation in <see cref="Results"/>.
/// </summary>
public sealed record CleanReport(
    CleanerMode                Mode,
    IReadOnlyList<CleanResult> Results,
    string                     LogFile)
{
    /// <summary>
    /// Recomputed from Results on each read, so it always matches the list; an empty list gives
    /// zero. A negative BytesFreed in any result would lower the total.
    /// </summary>
    public long BytesFreed => Results.Sum(r => r.BytesFreed);

    /// <summary>
    /// Set only through an initializer, so the positional constructor leaves it false unless a
    /// caller opts in.
    /// </summary>
    public bool ShadersCleared { get; init; }
}
