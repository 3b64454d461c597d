// Stand-in for the Windows memory lists (free, zeroed and standby pages of
// NtQuerySystemInformation): this machine's own memory, read from /proc/meminfo.
using EvraFen.Core.Abstractions;

namespace EvraFen.WindowsHost;

/// <summary>
/// Free pages are MemFree and the standby list is the page cache (Cached). Unreadable memory
/// reads as null. The page cache of this machine is never purged.
/// </summary>
public sealed class StandInMemoryLists : IMemoryLists
{
    public ulong? FreeBytes() => Snapshot()?.FreeBytes;

    public MemorySnapshot? Snapshot()
    {
        var info = MemInfo();
        return info.TryGetValue("MemTotal", out var total) && info.TryGetValue("MemAvailable", out var available)
            && info.TryGetValue("MemFree", out var free) && info.TryGetValue("Cached", out var cached)
            ? new MemorySnapshot(total, available, free, cached)
            : null;
    }

    public void PurgeStandby() => throw new NotSupportedException("The stand-in does not purge this machine's page cache.");

    /// <summary>The /proc/meminfo lines in bytes by name; empty when the file cannot be read.</summary>
    internal static Dictionary<string, ulong> MemInfo()
    {
        var values = new Dictionary<string, ulong>(StringComparer.Ordinal);
        try
        {
            foreach (var line in File.ReadLines("/proc/meminfo"))
            {
                // "MemFree:        1234567 kB"
                var parts = line.Split(':', 2);
                var number = parts.Length == 2 ? parts[1].Trim().Split(' ')[0] : string.Empty;
                if (ulong.TryParse(number, out var kilobytes))
                    values[parts[0]] = kilobytes * 1024;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        return values;
    }
}
