using System.Text.Json.Serialization;

namespace EvraFen.Core.Journaling;

/// <summary>The phases of a journaled transaction.</summary>
public enum JournalPhase
{
    /// <summary>
    /// These strings are stored in the journal. Renaming them makes existing journals unreadable,
    /// while the C# names can change freely.
    /// </summary>
    [JsonStringEnumMemberName("BATCH_BEGIN")]
    BatchBegin,
    [JsonStringEnumMemberName("BATCH_END")]
    BatchEnd,
    [JsonStringEnumMemberName("SNAPSHOT")]
    Snapshot,
    [JsonStringEnumMemberName("NOOP")]
    Noop,
    [JsonStringEnumMemberName("APPLIED")]
    Applied,
    [JsonStringEnumMemberName("VERIFIED")]
    Verified,
    [JsonStringEnumMemberName("FAILED")]
    Failed,
    [JsonStringEnumMemberName("COMMITTED")]
    Committed,
    [JsonStringEnumMemberName("ROLLEDBACK")]
    RolledBack,
    [JsonStringEnumMemberName("ROLLBACK_FAILED")]
    RollbackFailed,
    [JsonStringEnumMemberName("REVERT_BEGIN")]
    RevertBegin,
    [JsonStringEnumMemberName("REVERTED")]
    Reverted,
    [JsonStringEnumMemberName("REVERT_FAILED")]
    RevertFailed,
    /// <summary>
    /// Marks that the change has taken effect, which can come after VERIFIED for settings that need
    /// a restart.
    /// </summary>
    [JsonStringEnumMemberName("EFFECTIVE")]
    Effective,
    /// <summary>A new tool instance restored an interrupted section after a crash.</summary>
    [JsonStringEnumMemberName("RECOVERED")]
    Recovered,
}

/// <summary>
/// The reduced view of one transaction:
/// <list type="bullet">
/// <item><c>InProgress</c>: outcome unknown (a crash mid-apply) — the next
///   operation treats it as suspect.</item>
/// <item><c>Committed</c>: applied and verified.</item>
/// <item><c>NoChange</c>: already optimal; no revert needed.</item>
/// <item><c>RolledBack</c>/<c>RollbackFailed</c>: failed; put back, or not.</item>
/// <item><c>Reverting</c>: a revert began but its outcome was not recorded.</item>
/// <item><c>Reverted</c>: undone and verified.</item>
/// <item><c>RevertFailed</c>: the live value could not be verified; manual attention.</item>
/// </list>
/// </summary>
public enum InstanceStatus
{
    InProgress,
    Committed,
    NoChange,
    RolledBack,
    RollbackFailed,
    /// <summary>
    /// Treated as suspect on the next run, as InProgress is, because the live state is unknown.
    /// </summary>
    Reverting,
    Reverted,
    RevertFailed,
}

/// <summary>
/// Where the reader stopped, if anywhere. <c>TornTail</c> is normal after an
/// interrupted append: the intact prefix still counts. <c>Corrupted</c> means the
/// file cannot be trusted at all.
/// </summary>
public enum JournalIntegrity
{
    /// <summary>
    /// Only Corrupted stops the journal from being used. TornTail still keeps its intact prefix.
    /// </summary>
    Ok,
    TornTail,
    Corrupted,
}

public enum DataDirectoryStatus
{
    /// <summary>The directory does not exist yet.</summary>
    NotFound,
    /// <summary>Exists and the current user may write to it.</summary>
    Secure,
    /// <summary>Not accessible, or reachable by other local users.</summary>
    Insecure,
}
