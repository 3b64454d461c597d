/*
 * Immutable snapshot of security settings; the nullable flags allow an unset state distinct from
 * false, and the antivirus list defaults to empty.
 */
namespace EvraFen.Core.Model;

public sealed record SecurityInfo
{
    public bool? VbsRunning { get; init; }

    public bool? HvciRunning { get; init; }

    public bool? SecureBoot { get; init; }

    public bool? BitLockerSystemDrive { get; init; }

    public IReadOnlyList<string> AntivirusProducts { get; init; } = Array.Empty<string>();

    public DateTimeOffset? LastRestorePoint { get; init; }

    public bool RestorePointsReadable { get; init; }
}
