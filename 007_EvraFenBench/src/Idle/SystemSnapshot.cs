using System.ComponentModel;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.System.Power;
using Windows.Win32.System.Services;
using Windows.Win32.System.SystemInformation;
using Windows.Win32.System.Threading;
using Windows.Win32.System.WindowsProgramming;
using Windows.Wdk.System.SystemInformation;

namespace EvraFen.Bench.Idle;

/// <summary>One process from the system process list.</summary>
public sealed record ProcessSummary(string Name, uint Threads, uint Handles, long PrivateBytes);

/// <summary>
/// A windowed view of the machine as platform state. CPU is busy over a sampled interval (idle
/// thread subtracted), memory is commit charge against the commit limit and available physical,
/// architecture counts come from the process list, and interruptions are the power source and
/// tick_count.
/// </summary>
public static class SystemSnapshot
{
    private const int StatusInfoLengthMismatch = unchecked((int)0xC0000004);
    private const uint ScManagerEnumerateService = 0x0004;

    /// <summary>The process list (NtQuerySystemInformation, process info class).</summary>
    public static unsafe IReadOnlyList<ProcessSummary> Processes()
    {
        var buffer = 1 << 20;
        while (true)
        {
            var memory = NativeMemory.Alloc((nuint)buffer);
            try
            {
                uint needed;
                var status = Windows.Wdk.PInvoke.NtQuerySystemInformation(
                    SYSTEM_INFORMATION_CLASS.SystemProcessInformation, memory, (uint)buffer, &needed);
                if (status.Value == StatusInfoLengthMismatch)
                {
                    // Grow to at least the reported size plus 64 KiB slack, or double, whichever
                    // is larger, because processes can start between this call and the next.
                    buffer = (int)Math.Max(needed + 65536, (uint)(buffer * 2));
                    // The finally block frees the old buffer before the loop allocates the larger
                    // one.
                    continue;
                }
                if (status.Value < 0)
                    throw new InvalidOperationException($"NtQuerySystemInformation failed (0x{status.Value:X8}).");

                var processes = new List<ProcessSummary>();
                var cursor = (byte*)memory;
                while (true)
                {
                    var entry = (SYSTEM_PROCESS_INFORMATION*)cursor;
                    // The first entry carries no image name, so it gets a fixed label.
                    var name = entry->ImageName.Buffer.Value == null
                        ? "System Idle Process"
                        : new string(entry->ImageName.Buffer.Value, 0, entry->ImageName.Length / 2);
                    processes.Add(new ProcessSummary(
                        name, entry->NumberOfThreads, entry->HandleCount, (long)entry->PrivatePageCount));
                    // A zero offset marks the last entry; other offsets are relative to the
                    // current entry, not to the start of the buffer.
                    if (entry->NextEntryOffset == 0) break;
                    cursor += entry->NextEntryOffset;
                }
                return processes;
            }
            finally { NativeMemory.Free(memory); }
        }
    }

    /// <summary>Commit charge and available physical memory in bytes (both kernel counters).</summary>
    public static unsafe (ulong Committed, ulong AvailablePhysical) Memory()
    {
        var status = new MEMORYSTATUSEX { dwLength = (uint)sizeof(MEMORYSTATUSEX) };
        if (!PInvoke.GlobalMemoryStatusEx(ref status))
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        // Total minus available page file is the commit charge in use.
        return (status.ullTotalPageFile - status.ullAvailPageFile, status.ullAvailPhys);
    }

    /// <summary>Count of currently running services.</summary>
    public static int RunningServices()
    {
        using var manager = PInvoke.OpenSCManager(null, null, ScManagerEnumerateService);
        if (manager.IsInvalid)
            throw new Win32Exception(Marshal.GetLastPInvokeError());

        uint resume = 0;
        var count = 0;
        var buffer = new byte[256 * 1024];
        bool more;
        do
        {
            // Only ERROR_MORE_DATA keeps the loop going. Success ends it, and any other failure
            // ends it with the count so far.
            more = !PInvoke.EnumServicesStatusEx(
                manager, SC_ENUM_TYPE.SC_ENUM_PROCESS_INFO, ENUM_SERVICE_TYPE.SERVICE_WIN32,
                ENUM_SERVICE_STATE.SERVICE_ACTIVE, buffer, out _, out var returned, ref resume, null)
                && Marshal.GetLastPInvokeError() == 234; // ERROR_MORE_DATA
            // Each call reports only the entries that fit in the buffer, and resume carries the
            // position forward, so the counts add up.
            count += (int)returned;
        } while (more);
        return count;
    }

    /// <summary>Machine busy percent over <paramref name="sample"/> (1 − idle/total).</summary>
    public static async Task<double> CpuBusyPercentAsync(TimeSpan sample, CancellationToken cancellation)
    {
        var (idle0, kernel0, user0) = Times();
        await Task.Delay(sample, cancellation);
        var (idle1, kernel1, user1) = Times();

        var idle = idle1 - idle0;
        // GetSystemTimes counts idle time inside kernel time, so kernel plus user is the whole
        // interval and total minus idle is busy time.
        var total = kernel1 - kernel0 + (user1 - user0);
        // A zero or negative total means no time was counted; returning 0 avoids dividing by zero.
        // Example: total 1000, idle 250 gives 75%.
        return total <= 0 ? 0 : Math.Clamp(100.0 * (total - idle) / total, 0, 100);
    }

    /// <summary>System uptime (tick_count source).</summary>
    public static TimeSpan Uptime() =>
        TimeSpan.FromMilliseconds(PInvoke.GetTickCount64());

    /// <summary>True on AC power, false on battery, null when the firmware does not say.</summary>
    public static bool? OnAcPower()
    {
        if (!PInvoke.GetSystemPowerStatus(out var status))
            return null;
        // Any value other than 0 or 1, including 255 for unknown, maps to null.
        return status.ACLineStatus switch { 1 => true, 0 => false, _ => null };
    }

    private static (long Idle, long Kernel, long User) Times()
    {
        if (!PInvoke.GetSystemTimes(out var idle, out var kernel, out var user))
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        return (Ticks(idle), Ticks(kernel), Ticks(user));
    }

    private static long Ticks(System.Runtime.InteropServices.ComTypes.FILETIME time) =>
        ((long)time.dwHighDateTime << 32) | (uint)time.dwLowDateTime;
}
