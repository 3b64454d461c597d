namespace EvraFen.Core.Engine;

/// <summary>
/// What reverting a recorded change is expected to do.
/// </summary>
public enum RevertPrediction
{
    WillRestore,
    AlreadyOriginal,
    /// <summary>
    /// The live value differs from what was written. Restoring it would overwrite a newer change.
    /// </summary>
    Drift,
    /// <summary>
    /// There is nothing left to restore into.
    /// </summary>
    TargetGone,
    Guided,
    /// <summary>
    /// The live state could not be read, so no prediction can be made for it.
    /// </summary>
    Unreadable,
}

public enum AgentEventCode
{
    Watching,
    WatchUnavailable,
    Recovered,
    RecoveryFailed,
    SessionStarted,
    SessionEnded,
    TasksPaused,
    PauseFailed,
    TasksRestored,
    RestoreFailed,
    StandbyPurged,
    PurgeFailed,
    /// <summary>A session-only step could not start; gaming continues, the problem is named.</summary>
    Halted,
}

public enum AgentStatus
{
    Stopped,
    Idle,
    InSession,
    Unavailable,
}

public enum AuditNoticeCode
{
    Windows10EndOfSupport,
    InsiderBuild,
    NotElevated,
    JournalUnsafe,
    JournalCorrupted,
    JournalTornTail,
    IncompleteTransactions,
    /// <summary>One detected divergence between a recorded write and the live setting (aggregate).</summary>
    DriftDetected,
}

public enum DisplayChangeOutcome
{
    Kept,
    Reverted,
    Unchanged,
}

/// <summary>
/// Why one record's pair <c>(live, recorded)</c> no longer rolls back cleanly.
/// </summary>
public enum DriftKind
{
    /// <summary>The live value is back to the original: the change was undone outside the tool.</summary>
    Outdated,
    /// <summary>The live value equals neither the value written nor the original.</summary>
    Altered,
    /// <summary>The target disappeared since the plan was recorded.</summary>
    TargetGone,
    /// <summary>The live value could not be read, so it cannot be compared honestly.</summary>
    Unverifiable,
}

/// <summary>
/// What to do with drifted records.
/// </summary>
public enum DriftPolicy
{
    /// <summary>Put the recorded original back despite the drift.</summary>
    Restore,
    /// <summary>Keep the drifted value and retire its record without writing.</summary>
    Keep,
    /// <summary>
    /// Defers the choice to the user for each drifted record.
    /// </summary>
    Ask,
}

public enum TweakOutcome
{
    /// <summary>Applied and verified.</summary>
    Committed,
    /// <summary>The current state already matches the desired one; nothing was written.</summary>
    AlreadyOptimal,
    /// <summary>The apply failed and the change was put back exactly as it was.</summary>
    RolledBack,
    /// <summary>The apply failed and the change could not be put back.</summary>
    RollbackFailed,
    /// <summary>Put back to the original state.</summary>
    Reverted,
    /// <summary>The original state could not be restored.</summary>
    RevertFailed,
}

/// <summary>
/// The apply outcomes come first, then the revert outcomes. Each action reports one value from the
/// matching side.
/// </summary>
public enum ActionOutcome
{
    // apply side
    /// <summary>Written in this run and verified.</summary>
    Applied,
    /// <summary>The requested state was already effective.</summary>
    AlreadyDesired,
    /// <summary>
    /// The requested state could not be established for a pre-existing reason before any
    /// recorded write. Distinct from guided work the user must perform.
    /// </summary>
    Skipped,
    /// <summary>
    /// Failed without a recorded write. A recorded write that fails ends in RolledBack or
    /// RollbackFailed.
    /// </summary>
    Failed,
    RolledBack,
    RollbackFailed,
    // revert side
    Reverted,
    /// <summary>
    /// Chosen under DriftPolicy.Keep: the drifted value stays and its record is retired.
    /// </summary>
    Kept,
    /// <summary>The live state no longer matches the plan: nothing was touched.</summary>
    Unchanged,
    /// <summary>Handed to the user, who performs the step; the tool never executes it.</summary>
    Guided,
    RevertFailed,
}

public enum FindingLevel
{
    Ok,
    Info,
    Warning,
    /// <summary>
    /// Kept separate from Ok, so a fact that could not be measured is never reported as healthy.
    /// </summary>
    NotMeasured,
}

/// <summary>
/// The stable code of each machine fact the evaluator reports.
/// </summary>
public enum FindingCode
{
    WindowsVersionSupported,
    Windows10EndOfSupport,
    InsiderBuild,
    RebootPending,
    NoRebootPending,
    DisplayAtMaxRefresh,
    DisplayBelowMaxRefresh,
    DisplaysOnDedicatedGpu,
    DisplayOnIntegratedGpu,
    CpuClass,
    X3dConfigurationOk,
    X3dPlanNotBalanced,
    X3dGameModeOff,
    X3dServiceMissing,
    X3dBiosCppcGuided,
    GpuPcieWidthOk,
    GpuPcieWidthReduced,
    HagsActive,
    HagsAvailableNotEnabled,
    HagsRequestedButUnsupported,
    HagsUnsupported,
    RamSpeed,
    RamProbablyJedec,
    RamSingleModule,
    RamMultipleModules,
    GpuDriverRecent,
    GpuDriverOld,
    StorageFreeOk,
    StorageLowFree,
    SystemDiskHdd,
    GameLibraryOnHdd,
    TrimEnabled,
    TrimDisabled,
    VbsHvciRunning,
    VbsHvciOff,
    SecureBootOn,
    SecureBootOff,
    BitLockerOn,
    BitLockerOff,
    BitLockerUnknown,
    RestorePointsNeedAdmin,
    RestorePointRecent,
    RestorePointOld,
    RestorePointNone,
    PowerPlanThirdParty,
    PowerPlanBalancedOnDesktop,
    PowerPlanOk,
    AntiCheatDetected,
    NoAntiCheat,
    OverlaysRunning,
    NoOverlays,
    StartupItems,
    ThermalNotMeasured,
    DetectionIssue,
}

public enum PertinenceKind
{
    /// <summary>Every gate passed and the machine needs it: candidate to apply.</summary>
    Pertinent,
    /// <summary>Already in the optimal configuration.</summary>
    AlreadyOptimal,
    /// <summary>
    /// A recorded apply already covers it, unlike AlreadyOptimal, where the machine was fine from
    /// the start.
    /// </summary>
    AlreadyApplied,
    NotPertinent,
    /// <summary>A gate fails on this machine.</summary>
    Blocked,
    /// <summary>Needs the user's own parameter before it can even be judged.</summary>
    NeedsParameter,
    /// <summary>Must be done outside the tool by hand.</summary>
    Guided,
}

public enum ProfileKind
{
    Safe,
    Competitive,
    Max,
}

public enum SessionSettingsProblem
{
    Unreadable,
    FormatUnknown,
    GameInvalid,
    GameProtected,
    TooManyGames,
    ThresholdOutOfRange,
    IntervalOutOfRange,
    TweakNotPausable,
    FolderUnsafe,
}
