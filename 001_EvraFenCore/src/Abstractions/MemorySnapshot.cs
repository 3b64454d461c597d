using System.Runtime.CompilerServices;

namespace EvraFen.Core.Abstractions;

/// <summary>
/// Snapshot of system-wide physical-memory state. All fields in bytes.
/// </summary>
public sealed record MemorySnapshot(
    ulong TotalBytes,
    ulong AvailableBytes,
    ulong FreeBytes,
    ulong StandbyBytes)
{
    /// <summary>Total minus Available. Saturates at 0 if Available &gt;= Total.</summary>
    public ulong UsedBytes => TotalBytes > AvailableBytes ? TotalBytes - AvailableBytes : 0UL;
}
