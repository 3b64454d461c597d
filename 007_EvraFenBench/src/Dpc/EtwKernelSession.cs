using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using EvraFen.Bench.Model;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Diagnostics.Etw;

namespace EvraFen.Bench.Dpc;

/// <summary>
/// Kernel-logger session that collects DPC and interrupt (ISR) latency and the loaded image list.
/// </summary>
public sealed class EtwKernelSession
{
    public const string SessionName = "EVRAFEN-DPC";
    private const uint ErrorAccessDenied = 5;
    private const uint ClockQpc = 1;
    private static readonly Guid SessionGuid = new("3d1e2b0a-6f4c-4c4e-9d0e-5a2f7b1c8e61");

    /// <summary>
    /// The callback uses the accumulator of the thread it runs on; on a thread where none is set,
    /// events are dropped.
    /// </summary>
    [ThreadStatic]
    private static DpcAccumulator? _current;

    /// <summary>
    /// Traces DPC, ISR and image events for <paramref name="duration"/> and returns what the
    /// accumulator gathered. A session of the same name left by an interrupted run is stopped first.
    /// </summary>
    /// <exception cref="UnauthorizedAccessException">Not run as administrator.</exception>
    public static async Task<(IReadOnlyList<Metric> Metrics, DpcDetail Detail)> RunAsync(TimeSpan duration, CancellationToken cancellation)
    {
        // The session clock is QPC, whose frequency is the stopwatch's on Windows.
        var accumulator = new DpcAccumulator(Stopwatch.Frequency);
        Stop();
        Start();
        var consumer = new Thread(() => Consume(accumulator)) { IsBackground = true, Name = SessionName };
        try
        {
            consumer.Start();
            await Task.Delay(duration, cancellation).ConfigureAwait(false);
        }
        finally
        {
            // Stopping the session ends ProcessTrace on the consumer thread.
            Stop();
            consumer.Join();
        }
        return accumulator.Build();
    }

    private static unsafe void Start()
    {
        var properties = Properties(out var buffer);
        try
        {
            var status = (uint)PInvoke.StartTrace(out _, SessionName, properties);
            if (status == ErrorAccessDenied)
                throw new UnauthorizedAccessException("The kernel DPC/ISR session requires administrator rights.");
            if (status != 0)
                throw new Win32Exception((int)status);
        }
        finally
        {
            NativeMemory.Free(buffer);
        }
    }

    private static unsafe void Stop()
    {
        var properties = Properties(out var buffer);
        try
        {
            // A session that is not running answers with an error, which is the wanted state.
            PInvoke.ControlTrace(default, SessionName, properties, EVENT_TRACE_CONTROL.EVENT_TRACE_CONTROL_STOP);
        }
        finally
        {
            NativeMemory.Free(buffer);
        }
    }

    /// <summary>Reads the real-time session on this thread, so the callback finds its accumulator.</summary>
    private static unsafe void Consume(DpcAccumulator accumulator)
    {
        _current = accumulator;
        try
        {
            fixed (char* name = SessionName)
            {
                var logfile = new EVENT_TRACE_LOGFILEW { LoggerName = name };
                logfile.Anonymous1.ProcessTraceMode = PInvoke.PROCESS_TRACE_MODE_REAL_TIME | PInvoke.PROCESS_TRACE_MODE_EVENT_RECORD;
                logfile.Anonymous2.EventRecordCallback = &OnEvent;
                var trace = PInvoke.OpenTrace(&logfile);
                // OpenTrace reports failure with all bits set; the run then ends with no events.
                if (trace.Value == ulong.MaxValue)
                    return;
                try
                {
                    PInvoke.ProcessTrace(&trace, 1, null, null);
                }
                finally
                {
                    PInvoke.CloseTrace(trace);
                }
            }
        }
        finally
        {
            _current = null;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvStdcall)])]
    private static unsafe void OnEvent(EVENT_RECORD* record)
    {
        DpcAccumulator? accumulator = _current;
        // Events without a payload are skipped before a span is built over it.
        if (accumulator is null || (nint)record->UserData == 0)
        {
            return;
        }
        var header = record->EventHeader;
        // The header flag, not the process bitness, decides whether the payload holds 32- or
        // 64-bit pointers.
        bool is64Bit = (header.Flags & PInvoke.EVENT_HEADER_FLAG_64_BIT_HEADER) != 0;
        var data = new ReadOnlySpan<byte>(record->UserData, (int)record->UserDataLength);
        byte opcode = header.EventDescriptor.Opcode;
        if (KernelEventDecoder.TryDecodeLatency(header.ProviderId, opcode, is64Bit, header.TimeStamp, data, out var latency))
        {
            accumulator.Add(latency);
        }
        else if (KernelEventDecoder.TryDecodeImage(header.ProviderId, opcode, is64Bit, data, out var image))
        {
            accumulator.AddImage(image);
        }
    }

    private static unsafe EVENT_TRACE_PROPERTIES* Properties(out void* buffer)
    {
        // The struct is followed by the UTF-16 session name and its terminator, plus 1024 spare
        // bytes, all in one zeroed block.
        int size = sizeof(EVENT_TRACE_PROPERTIES) + (SessionName.Length + 1) * 2 + 1024;
        buffer = NativeMemory.AllocZeroed((nuint)size);
        var properties = (EVENT_TRACE_PROPERTIES*)buffer;
        properties->Wnode.BufferSize = (uint)size;
        properties->Wnode.Guid = SessionGuid;
        // A value of 1 makes the timestamps QPC ticks, so the accumulator's ticks per second must
        // be the QPC frequency.
        properties->Wnode.ClientContext = ClockQpc;
        properties->Wnode.Flags = (uint)WNODE_FLAG.WNODE_FLAG_TRACED_GUID;
        properties->LogFileMode = PInvoke.EVENT_TRACE_REAL_TIME_MODE | PInvoke.EVENT_TRACE_SYSTEM_LOGGER_MODE;
        properties->EnableFlags = EVENT_TRACE_FLAG.EVENT_TRACE_FLAG_DPC | EVENT_TRACE_FLAG.EVENT_TRACE_FLAG_IMAGE_LOAD | EVENT_TRACE_FLAG.EVENT_TRACE_FLAG_INTERRUPT;
        properties->BufferSize = 256;
        properties->MinimumBuffers = 64;
        properties->MaximumBuffers = 256;
        // The logger name is placed directly after the struct, inside the same allocation.
        properties->LoggerNameOffset = (uint)sizeof(EVENT_TRACE_PROPERTIES);
        return properties;
    }
}
