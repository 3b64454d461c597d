using System.Runtime.CompilerServices;

namespace EvraFen.Core.Abstractions;

/// <summary>
/// BitLocker posture on the system volume. Null fields mean the value couldn't be determined.
/// </summary>
public sealed record BitLockerStatus(
    bool? Protected,
    bool? HasRecoveryPassword);
