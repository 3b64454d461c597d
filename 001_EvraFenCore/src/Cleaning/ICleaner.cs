using System.Collections.Generic;
using System.Linq;

namespace EvraFen.Core.Cleaning;

/// <summary>Bytes a category holds.</summary>
public sealed record CleanEstimate(CleanOperationId Id, long Bytes, bool Present);

/// <summary>Per-category size estimates.</summary>
public sealed record CleanAnalysis(IReadOnlyList<CleanEstimate> Categories)
{
    /// <summary>
    /// Summed over every estimate, including those with Present false, so their Bytes count toward
    /// the total.
    /// </summary>
    public long TotalBytes => Categories.Sum(c => c.Bytes);
}

/// <summary>
/// The opt-in cleanup operations.
/// </summary>
public sealed record CleanOptions(
    bool EmptyRecycleBin,
    bool ComponentStore)
{
    /// <summary>Every opt-in operation off.</summary>
    public static CleanOptions None { get; } = new(false, false);
}
