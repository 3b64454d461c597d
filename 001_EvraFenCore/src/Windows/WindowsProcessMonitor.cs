/*
 * Lists running processes by walking the native process table, and reports process starts and
 * stops through two WMI event watchers. Running allocates a buffer and retries with a larger one
 * while the query reports a length mismatch. It then follows NextEntryOffset through the
 * variable-length entries, and the buffer is freed on every exit. Watch starts the start and stop
 * watchers together and returns a Subscription that stops and disposes both.
 */
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using EvraFen.Core.Abstractions;
using Windows.Wdk.System.SystemInformation;
using Windows.Win32.System.WindowsProgramming;

namespace EvraFen.Core.Windows;

/// <summary>
/// Running processes from the system process table, and start/stop notifications through the
/// WMI process traces.
/// </summary>
public sealed class WindowsProcessMonitor : IProcessMonitor
{
    private const int StatusInfoLengthMismatch = unchecked((int)0xC0000004);

    public unsafe IReadOnlyList<RunningProcess> Running()
    {
        // The first attempt uses 1 MiB.
        int size = 1024 * 1024;
        while (true)
        {
            void* buffer = NativeMemory.Alloc((nuint)size);
            try
            {
                uint needed;
                var status = global::Windows.Wdk.PInvoke.NtQuerySystemInformation(
                    SYSTEM_INFORMATION_CLASS.SystemProcessInformation, buffer, (uint)size, &needed);
                if (status.Value == StatusInfoLengthMismatch)
                {
                    // The table can grow before the next call; leave some room.
                    size = (int)Math.Max(needed + 65536u, (uint)(size * 2));
                    // The finally block runs before the next pass, so the too-small buffer is
                    // freed before the new allocation.
                    continue;
                }
                if (status.Value < 0)
                    throw new InvalidOperationException($"NtQuerySystemInformation failed (0x{status.Value:X8}).");

                var list = new List<RunningProcess>();
                byte* entry = (byte*)buffer;
                while (true)
                {
                    var info = (SYSTEM_PROCESS_INFORMATION*)entry;
                    // The idle process has no image name.
                    if (info->ImageName.Buffer.Value != null)
                        list.Add(new RunningProcess(
                            (uint)info->UniqueProcessId.Value,
                            new string(info->ImageName.Buffer.Value, 0, info->ImageName.Length / 2)));
                    // The last entry has a zero offset; entries are not contiguous at a fixed
                    // stride.
                    if (info->NextEntryOffset == 0) break;
                    entry += info->NextEntryOffset;
                }
                return list;
            }
            finally
            {
                NativeMemory.Free(buffer);
            }
        }
    }

    public IDisposable Watch(Action<ProcessEvent> onEvent)
    {
        var scope = new ManagementScope(@"\\.\root\CIMV2");
        var start = new ManagementEventWatcher(scope, new WqlEventQuery("Win32_ProcessStartTrace"));
        var stop = new ManagementEventWatcher(scope, new WqlEventQuery("Win32_ProcessStopTrace"));
        start.EventArrived += (_, e) => onEvent(Read(e.NewEvent, started: true));
        stop.EventArrived += (_, e) => onEvent(Read(e.NewEvent, started: false));

        try
        {
            start.Start();
            stop.Start();
        }
        catch (Exception ex)
        {
            // If either Start fails, both watchers are disposed. Access denied is rethrown as
            // UnauthorizedAccessException with the original as inner exception; any other error is
            // rethrown unchanged.
            start.Dispose();
            stop.Dispose();
            // The process traces need elevation.
            if (ex is ManagementException { ErrorCode: ManagementStatus.AccessDenied })
                throw new UnauthorizedAccessException(ex.Message, ex);
            throw;
        }
        return new Subscription(start, stop);
    }

    private static ProcessEvent Read(ManagementBaseObject e, bool started)
        => new(started,
            Convert.ToUInt32(e["ProcessID"], CultureInfo.InvariantCulture),
            (string?)e["ProcessName"] ?? string.Empty);

    private sealed class Subscription(ManagementEventWatcher start, ManagementEventWatcher stop) : IDisposable
    {
        public void Dispose()
        {
            foreach (var watcher in new[] { start, stop })
            {
                try
                {
                    // A ManagementException from Stop is swallowed, so the second watcher is still
                    // stopped and both are disposed.
                    watcher.Stop();
                }
                catch (ManagementException)
                {
                    // A watcher whose connection is gone is still disposed below.
                }
                watcher.Dispose();
            }
        }
    }
}
