/*
 * Reason codes are implicit integers in declaration order, from BuildTooLow at 0 to
 * PlatformUnsupported at 40. Inserting a member mid-list shifts every later value, which matters
 * wherever these codes are stored or compared as numbers.
 */
namespace EvraFen.Core.Model;

/// <summary>
/// Machine-verifiable reason codes explaining why a tweak is unavailable or not applied.
/// </summary>
public enum ReasonCode
{
    /// <summary>
    /// Because it is first, BuildTooLow is also default(ReasonCode), so an unset reason reads as
    /// this code.
    /// </summary>
    BuildTooLow,
    BuildTooHigh,
    OsMismatch,
    FormFactorMismatch,
    CpuClassMismatch,
    GpuVendorMismatch,
    NoWifi,
    NoEthernet,
    NotEnoughRam,
    DomainJoinedMismatch,
    ThirdPartyAntivirusMismatch,
    XboxGamesMismatch,
    ModernStandbyMismatch,
    InsiderMismatch,
    GpuCapabilityMissing,
    NicKeywordMissing,
    RequiresTweak,
    ConflictsWith,
    ExclusiveGroupTaken,
    DetectionUnavailable,
    AllTargetsAbsent,
    TargetMissing,
    GuardrailDenied,
    UserContextMismatch,
    NoInteractiveUser,
    ReadFailed,
    ReadRequiresAdministrator,
    AlreadyApplied,
    AlreadyOptimal,
    ParameterRequired,
    ParameterInvalid,
    GuidedStep,
    BcdUnavailable,
    BitLockerUnknown,
    BitLockerNoRecovery,
    MsiUnsupported,
    SystemDiskController,
    AgentExecutableMissing,
    AgentExecutableUnsafe,
    RequiresUnmet,
    PlatformUnsupported,
}
