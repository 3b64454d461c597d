using System;
using System.Collections.Generic;

namespace EvraFen.Core.Model;

/// <summary>VBS / Secure Boot / BitLocker / Antivirus / SystemRestore snapshot, probed best-effort and tolerantly — every field is null-able when its source surface cannot answer.</summary>
public sealed record SecurityInfo
{
    /// <summary>Virtualization-Based Security running state, or null when the query failed.</summary>
    public bool? VbsRunning { get; init; }

    /// <summary>HVCI (memory integrity) running state, or null when the source surface cannot answer.</summary>
    public bool? HvciRunning { get; init; }

    /// <summary>UEFI Secure Boot state; null on non-UEFI/unknown hosts.</summary>
    public bool? SecureBoot { get; init; }

    /// <summary><c>C:</c> BitLocker state (true = fully on), or null when the WMI class is unavailable.</summary>
    public bool? BitLockerSystemDrive { get; init; }

    /// <summary>Display names of registered antivirus products; empty when the query failed or nothing is registered.</summary>
    public IReadOnlyList<string> AntivirusProducts { get; init; } = Array.Empty<string>();

    /// <summary>LOCAL datetime of the last Windows Restore / Optimizer-tagged snapshot, or null when not derivable.</summary>
    public DateTimeOffset? LastRestorePoint { get; init; }

    /// <summary>Whether the restore-point query succeeded at all. False means the query failed rather than "genuinely none existed" — callers must treat <see cref="LastRestorePoint"/> as unknown and skip the advisory.</summary>
    public bool RestorePointsReadable { get; init; }
}
