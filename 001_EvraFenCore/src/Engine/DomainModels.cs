using System.Collections.Generic;
using System.Linq;
using EvraFen.Core.Model;

namespace EvraFen.Core.Engine;

/// <summary>
/// The structured result of an apply run.
/// </summary>
/// <param name="BatchId">Id of the batch written to the registry (equals the recovery session's).</param>
/// <param name="Recovery">The recovery session snapshotted before the apply ran.</param>
/// <param name="Tweaks">Per-tweak outcomes, in execution order.</param>
public sealed record BatchReport(
    string BatchId,
    RecoveryReport Recovery,
    IReadOnlyList<TweakReport> Tweaks)
{
    /// <summary>Status of the system restore point for this batch.</summary>
    public RestorePointStatus RestorePoint { get; init; }

    /// <summary>Whether any tweak failed, whether or not its change was put back.</summary>
    public bool HasFailures =>
        Tweaks.Any(t => t.Outcome is TweakOutcome.RolledBack or TweakOutcome.RollbackFailed);
}

/// <summary>Which batches the engine should undo.</summary>
public sealed record RevertSelection
{
    /// <summary>Revert everything the OptiX Framework has ever applied.</summary>
    public static RevertSelection Everything { get; } = new() { All = true };

    /// <summary>Revert every batch ever applied.</summary>
    public bool All { get; init; }

    /// <summary>Revert these specific tweak ids.</summary>
    public IReadOnlyList<string> Ids { get; init; } = [];

    /// <summary>Revert every batch touching a tweak in this category.</summary>
    public TweakCategory? Category { get; init; }

    /// <summary>Revert the batch of the most recent session.</summary>
    public bool Session { get; init; }
}
