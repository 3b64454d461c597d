/*
 * Queries and requests the system timer resolution by calling two ntdll exports directly. A
 * negative status becomes null from Query and an exception from Request.
 */
using System.Runtime.InteropServices;

using EvraFen.Core.Abstractions;

namespace EvraFen.Core.Windows;

// ntdll is not imported by the Windows SDK projection and its exports are undocumented.
public sealed partial class WindowsTimerResolution : ITimerResolution
{
    // Resolutions are reported in 100ns units.
    [LibraryImport("ntdll.dll")]
    private static partial int NtQueryTimerResolution(
        out uint minimumResolution,
        out uint maximumResolution,
        out uint currentResolution);

    [LibraryImport("ntdll.dll")]
    private static partial int NtSetTimerResolution(
        uint desiredResolution,
        byte setResolution,
        out uint currentResolution);

    public TimerResolution? Query()
    {
        var status = NtQueryTimerResolution(out var min, out var max, out var current);
        // Values stay in 100ns units, so a current of 10000 means 1 ms.
        return status < 0 ? null : new TimerResolution(min, max, current);
    }

    public uint Request(uint period, bool set)
    {
        // The bool is passed as the byte 1 or 0, and the caller receives the current resolution
        // the call reports back.
        var status = NtSetTimerResolution(period, set ? (byte)1 : (byte)0, out var current);
        if (status < 0)
        {
            throw new InvalidOperationException($"NtSetTimerResolution failed (0x{status:X8}).");
        }
        return current;
    }
}
