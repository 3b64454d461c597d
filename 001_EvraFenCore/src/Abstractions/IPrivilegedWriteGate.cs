/*
 * Holds the result types a privileged-write gate returns: denial codes, a decision pairing Allowed
 * with an optional code, detail and hardware-test flag, and a scope naming the tweak ids a consent
 * covers.
 */
using System.Collections.Generic;

namespace EvraFen.Core.Abstractions;

/// <summary>Why a privileged write was denied.</summary>
public enum WriteDenialCode
{
    Allowed,
    NoConsent,
    NoFarCryProcess,
    NotReadOnly,
    HardwareTestRefused,
    UnverifiedWriter,
    TrustChainInvalid,
    WriteFault,
    NotATestVirtualMachine,
    TestMarkerMissing,
    HardwareTestFileMissing,
    HardwareTestFileUnsafe,
    HardwareTestFileInvalid,
    HardwareTestNotListed,
    HardwareTestSingleTweak,
}

/// <summary>The gate's verdict for one privileged-write request.</summary>
public sealed record WriteDecision(
    bool             Allowed,
    WriteDenialCode? Denial    = null,
    string?          Detail    = null,
    bool             HardwareTest = false)
{
    /// <summary>
    /// Shared instance: no denial code, detail or hardware-test flag.
    /// </summary>
    public static WriteDecision Allow { get; } = new(true);

    /// <summary>
    /// HardwareTest is forced false, so a denial never reports a hardware test.
    /// </summary>
    public static WriteDecision Deny(WriteDenialCode code, string? detail = null)
        => new(false, code, detail, HardwareTest: false);
}

/// <summary>The set of tweaks a consent grants.</summary>
public sealed record WriteScope(
    IReadOnlyCollection<string> TweakIds,
    bool                        HardwareTest)
{
    /// <summary>
    /// Shared empty scope with hardware testing off.
    /// </summary>
    public static WriteScope Unspecified { get; } = new(System.Array.Empty<string>(), HardwareTest: false);
}
