/*
 * Takes a snapshot of all processes with one NtQuerySystemInformation call and ends a single
 * process only when it is still the one that was sampled. Sample grows a native buffer until the
 * snapshot fits, then walks the chained records, reading several fields at fixed byte offsets
 * rather than through the declared struct. End opens the process for terminate, maps an open
 * failure to denied, gone or failed by last error, then calls Sample again to confirm the id still
 * carries the given CreateTime before terminating. End expects a CreateTime taken from Sample; any
 * other value gives Gone.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using Microsoft.Win32.SafeHandles;
using Windows.Wdk.System.SystemInformation;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Threading;
using Windows.Win32.System.WindowsProgramming;
using WdkPInvoke = Windows.Wdk.PInvoke;

namespace EvraFen.Core.Windows;

/// <summary>
/// Enumerates and ends processes. Opening a process answers, by its last error, "denied" and "already gone"
/// as two different things. Kernel processes (csrss, lsass, services, smss) fail with 5 even elevated and
/// are reported as denied rather than pretending. Whether a process may be ended is decided at the action,
/// not where it was enumerated.
/// </summary>
public sealed class WindowsProcessTable : IProcessTable
{
    // The SYSTEM_PROCESS_INFORMATION fields we read by offset. Pinned on x64 by the layout test, and
    // derivable at test time from the structures' own sizes: DocumentedOffsets() below measures the documented
    // fixed head and reads its positions off the attributes. The InheritedFromUniqueProcessId hazard needs
    // nothing more: the declared int shifts several fields and the struct's padding absorbed it, so a
    // member offset from the declared struct is wrong and no size check sees it.
    internal const int WorkingSetPrivateSizeOffset = 8;   // after NextEntryOffset, NumberOfThreads and the Reserved1 gap
    internal const int CreateTimeOffset = 32;             // after Reserved2[3] and UniqueProcessId, at 8-byte alignment
    internal const int UserTimeOffset = 40;
    internal const int KernelTimeOffset = 48;
    internal const int InheritedFromUniqueProcessIdOffset = 88;

    /// <summary>
    /// The NTSTATUS for a buffer that is too small; on it Sample grows the buffer and retries
    /// instead of failing.
    /// </summary>
    private const int StatusInfoLengthMismatch = unchecked((int)0xC0000004);
    private const int ErrorAccessDenied = 5;
    /// <summary>
    /// The last error End maps to Gone when an open fails for an id that names no process.
    /// </summary>
    private const int ErrorInvalidParameter = 87;

    /// <summary>The positions of the documented fixed head, read off the structure rather than counted:
    /// Reserved1, ImageName, UniqueProcessId and Reserved2, whose end and alignment reach the concealed
    /// CreateTime at 32 on x64.</summary>
    internal static (int Reserved1, int ImageName, int UniqueProcessId, int Reserved2) DocumentedOffsets() =>
        (
            (int)Marshal.OffsetOf<SYSTEM_PROCESS_INFORMATION>(nameof(SYSTEM_PROCESS_INFORMATION.Reserved1)),
            (int)Marshal.OffsetOf<SYSTEM_PROCESS_INFORMATION>(nameof(SYSTEM_PROCESS_INFORMATION.ImageName)),
            (int)Marshal.OffsetOf<SYSTEM_PROCESS_INFORMATION>(nameof(SYSTEM_PROCESS_INFORMATION.UniqueProcessId)),
            (int)Marshal.OffsetOf<SYSTEM_PROCESS_INFORMATION>(nameof(SYSTEM_PROCESS_INFORMATION.Reserved2))
        );

    public unsafe IReadOnlyList<ProcessSample> Sample()
    {
        int size = 1 << 20; // 1 MB; grown on demand
        while (true)
        {
            // Each pass allocates a fresh block, and the finally frees it whether the pass
            // returns, retries or throws.
            void* buffer = NativeMemory.Alloc((nuint)size);
            try
            {
                uint needed;
                var status = WdkPInvoke.NtQuerySystemInformation(
                    SYSTEM_INFORMATION_CLASS.SystemProcessInformation, buffer, (uint)size, &needed);
                if (status.Value == StatusInfoLengthMismatch)
                {
                    // The next size is the larger of needed plus 64 KB and double the current:
                    // with needed 1,300,000 and size 1,048,576 that is max(1,365,536, 2,097,152) =
                    // 2,097,152.
                    size = (int)Math.Max(needed + 64 * 1024, (uint)(size * 2));
                    continue;
                }
                // Only negative NTSTATUS values are errors; zero and positive values go on to
                // parsing.
                if (status.Value < 0)
                    throw new InvalidOperationException($"NtQuerySystemInformation failed (0x{status.Value:X8}).");

                // 512 is only the starting capacity; the list grows past it.
                var processes = new List<ProcessSample>(512);
                byte* pointer = (byte*)buffer;
                while (true)
                {
                    var record = (SYSTEM_PROCESS_INFORMATION*)pointer;
                    // A null name buffer gets the fixed idle name; otherwise Length counts bytes,
                    // so a 20-byte name yields 10 chars.
                    var name = record->ImageName.Buffer.Value == null ? "System Idle Process" : new string(record->ImageName.Buffer.Value, 0, record->ImageName.Length / 2);
                    // Parent id, private working set, CPU time as user plus kernel, and CreateTime
                    // come from the offset constants, not from the declared fields.
                    processes.Add(new ProcessSample(
                        (uint)record->UniqueProcessId.Value,
                        (uint)*(nint*)(pointer + InheritedFromUniqueProcessIdOffset),
                        name,
                        record->SessionId,
                        record->NumberOfThreads,
                        record->HandleCount,
                        (ulong)*(long*)(pointer + WorkingSetPrivateSizeOffset),
                        *(long*)(pointer + UserTimeOffset) + *(long*)(pointer + KernelTimeOffset),
                        *(long*)(pointer + CreateTimeOffset)));
                    // NextEntryOffset is relative to the current record and zero marks the last;
                    // returning here still runs the finally that frees the buffer.
                    if (record->NextEntryOffset == 0)
                        return processes;
                    pointer += record->NextEntryOffset;
                }
            }
            finally
            {
                NativeMemory.Free(buffer);
            }
        }
    }

    /// <summary>
    /// Ended only when the open succeeds, the id is still listed with the same CreateTime, and
    /// TerminateProcess succeeds.
    /// </summary>
    public ProcessEndOutcome End(uint id, long createTime)
    {
        using SafeFileHandle handle = PInvoke.OpenProcess_SafeHandle(PROCESS_ACCESS_RIGHTS.PROCESS_TERMINATE, false, id);
        if (handle.IsInvalid)
        {
            // The last error is read right after the failed open, before any other call can
            // overwrite it.
            return Marshal.GetLastPInvokeError() switch
            {
                ErrorAccessDenied => ProcessEndOutcome.AccessDenied,
                ErrorInvalidParameter => ProcessEndOutcome.Gone,
                _ => ProcessEndOutcome.Failed,
            };
        }
        // The id names one process when the list is taken and may name another by the time the action
        // runs. A current sample with a different CreateTime means the id was reused: that is Gone, not
        // ended. The handle, once open, pins the object and no amount of id reuse can move it.
        if (!Sample().Any(p => p.Id == id && p.CreateTime == createTime))
            return ProcessEndOutcome.Gone;
        // The ended process gets exit code 1; on failure, error 5 means AccessDenied and any other
        // error means Failed.
        if (PInvoke.TerminateProcess(handle, 1))
            return ProcessEndOutcome.Ended;
        return Marshal.GetLastPInvokeError() == ErrorAccessDenied ? ProcessEndOutcome.AccessDenied : ProcessEndOutcome.Failed;
    }
}
