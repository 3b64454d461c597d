/*
 * Stands in for the CsWin32-generated interop of Windows.Win32.System.Diagnostics.Etw: the session
 * properties of a kernel trace (EVENT_TRACE_PROPERTIES with its WNODE_HEADER), the enable flags, log
 * file modes and event header flags, the two header types the bench project's partial ETW file
 * embeds, and the controller and real-time consumer calls of advapi32 (StartTrace, ControlTrace,
 * OpenTrace, ProcessTrace, CloseTrace) with EVENT_TRACE_LOGFILEW, with the layouts and values of
 * evntrace.h, evntcons.h and wmistr.h.
 */
#pragma warning disable CS0649 // fields are written by native code
using System;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.Diagnostics.Etw;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace Windows.Win32
{
    internal static partial class PInvoke
    {
        internal const uint EVENT_TRACE_REAL_TIME_MODE = 0x00000100;
        internal const uint EVENT_TRACE_SYSTEM_LOGGER_MODE = 0x02000000;
        internal const uint EVENT_HEADER_FLAG_64_BIT_HEADER = 0x0040;
        internal const uint PROCESS_TRACE_MODE_REAL_TIME = 0x00000100;
        internal const uint PROCESS_TRACE_MODE_RAW_TIMESTAMP = 0x00001000;
        internal const uint PROCESS_TRACE_MODE_EVENT_RECORD = 0x10000000;

        [DllImport("ADVAPI32.dll", EntryPoint = "StartTraceW", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern unsafe WIN32_ERROR StartTrace(CONTROLTRACE_HANDLE* TraceHandle, PCWSTR InstanceName, EVENT_TRACE_PROPERTIES* Properties);

        /// <summary>
        /// Properties must sit at the start of a block of Wnode.BufferSize bytes that also has room
        /// for the session name at LoggerNameOffset. 183 (ERROR_ALREADY_EXISTS) means a session of
        /// that name is running.
        /// </summary>
        internal static unsafe WIN32_ERROR StartTrace(out CONTROLTRACE_HANDLE TraceHandle, string InstanceName, EVENT_TRACE_PROPERTIES* Properties)
        {
            fixed (CONTROLTRACE_HANDLE* handle = &TraceHandle)
            fixed (char* name = InstanceName)
            {
                return StartTrace(handle, (PCWSTR)name, Properties);
            }
        }

        [DllImport("ADVAPI32.dll", EntryPoint = "ControlTraceW", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern unsafe WIN32_ERROR ControlTrace(CONTROLTRACE_HANDLE TraceHandle, PCWSTR InstanceName, EVENT_TRACE_PROPERTIES* Properties, EVENT_TRACE_CONTROL ControlCode);

        /// <summary>
        /// A session is named by its handle or, with a default handle, by InstanceName; stopping
        /// fills Properties with the session's final counters.
        /// </summary>
        internal static unsafe WIN32_ERROR ControlTrace(CONTROLTRACE_HANDLE TraceHandle, string? InstanceName, EVENT_TRACE_PROPERTIES* Properties, EVENT_TRACE_CONTROL ControlCode)
        {
            fixed (char* name = InstanceName)
            {
                return ControlTrace(TraceHandle, (PCWSTR)name, Properties, ControlCode);
            }
        }

        /// <summary>INVALID_PROCESSTRACE_HANDLE (all bits set) on failure, with the reason in the last error.</summary>
        [DllImport("ADVAPI32.dll", EntryPoint = "OpenTraceW", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe PROCESSTRACE_HANDLE OpenTrace(EVENT_TRACE_LOGFILEW* Logfile);

        /// <summary>Delivers events to the callbacks on the calling thread until the trace is closed or stopped.</summary>
        [DllImport("ADVAPI32.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe WIN32_ERROR ProcessTrace(PROCESSTRACE_HANDLE* HandleArray, uint HandleCount, [Optional] FILETIME* StartTime, [Optional] FILETIME* EndTime);

        [DllImport("ADVAPI32.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern WIN32_ERROR CloseTrace(PROCESSTRACE_HANDLE TraceHandle);
    }
}

namespace Windows.Win32.System.Diagnostics.Etw
{
    [Flags]
    internal enum WNODE_FLAG : uint
    {
        WNODE_FLAG_ALL_DATA = 0x00000001,
        WNODE_FLAG_SINGLE_INSTANCE = 0x00000002,
        WNODE_FLAG_SINGLE_ITEM = 0x00000004,
        WNODE_FLAG_EVENT_ITEM = 0x00000008,
        WNODE_FLAG_FIXED_INSTANCE_SIZE = 0x00000010,
        WNODE_FLAG_TOO_SMALL = 0x00000020,
        WNODE_FLAG_INSTANCES_SAME = 0x00000040,
        WNODE_FLAG_STATIC_INSTANCE_NAMES = 0x00000080,
        WNODE_FLAG_INTERNAL = 0x00000100,
        WNODE_FLAG_USE_TIMESTAMP = 0x00000200,
        WNODE_FLAG_PERSIST_EVENT = 0x00000400,
        WNODE_FLAG_EVENT_REFERENCE = 0x00002000,
        WNODE_FLAG_ANSI_INSTANCENAMES = 0x00004000,
        WNODE_FLAG_METHOD_ITEM = 0x00008000,
        WNODE_FLAG_PDO_INSTANCE_NAMES = 0x00010000,
        WNODE_FLAG_TRACED_GUID = 0x00020000,
        WNODE_FLAG_LOG_WNODE = 0x00040000,
        WNODE_FLAG_USE_GUID_PTR = 0x00080000,
        WNODE_FLAG_USE_MOF_PTR = 0x00100000,
        WNODE_FLAG_NO_HEADER = 0x00200000,
        WNODE_FLAG_SEND_DATA_BLOCK = 0x00400000,
        WNODE_FLAG_VERSIONED_PROPERTIES = 0x00800000,
    }

    /// <summary>The kernel logger's event groups.</summary>
    [Flags]
    internal enum EVENT_TRACE_FLAG : uint
    {
        EVENT_TRACE_FLAG_PROCESS = 0x00000001,
        EVENT_TRACE_FLAG_THREAD = 0x00000002,
        EVENT_TRACE_FLAG_IMAGE_LOAD = 0x00000004,
        EVENT_TRACE_FLAG_DISK_IO = 0x00000100,
        EVENT_TRACE_FLAG_DISK_FILE_IO = 0x00000200,
        EVENT_TRACE_FLAG_MEMORY_PAGE_FAULTS = 0x00001000,
        EVENT_TRACE_FLAG_MEMORY_HARD_FAULTS = 0x00002000,
        EVENT_TRACE_FLAG_NETWORK_TCPIP = 0x00010000,
        EVENT_TRACE_FLAG_REGISTRY = 0x00020000,
        EVENT_TRACE_FLAG_DBGPRINT = 0x00040000,
        EVENT_TRACE_FLAG_PROCESS_COUNTERS = 0x00000008,
        EVENT_TRACE_FLAG_CSWITCH = 0x00000010,
        EVENT_TRACE_FLAG_DPC = 0x00000020,
        EVENT_TRACE_FLAG_INTERRUPT = 0x00000040,
        EVENT_TRACE_FLAG_SYSTEMCALL = 0x00000080,
        EVENT_TRACE_FLAG_DISK_IO_INIT = 0x00000400,
        EVENT_TRACE_FLAG_ALPC = 0x00100000,
        EVENT_TRACE_FLAG_SPLIT_IO = 0x00200000,
        EVENT_TRACE_FLAG_DRIVER = 0x00800000,
        EVENT_TRACE_FLAG_PROFILE = 0x01000000,
        EVENT_TRACE_FLAG_FILE_IO = 0x02000000,
        EVENT_TRACE_FLAG_FILE_IO_INIT = 0x04000000,
        EVENT_TRACE_FLAG_DISPATCHER = 0x00000800,
        EVENT_TRACE_FLAG_VIRTUAL_ALLOC = 0x00004000,
        EVENT_TRACE_FLAG_VAMAP = 0x00008000,
        EVENT_TRACE_FLAG_NO_SYSCONFIG = 0x10000000,
        EVENT_TRACE_FLAG_JOB = 0x00080000,
        EVENT_TRACE_FLAG_DEBUG_EVENTS = 0x00400000,
        EVENT_TRACE_FLAG_EXTENSION = 0x80000000,
        EVENT_TRACE_FLAG_FORWARD_WMI = 0x40000000,
        EVENT_TRACE_FLAG_ENABLE_RESERVE = 0x20000000,
    }

    /// <summary>The 48-byte header that starts a WMI data block and every trace session's properties.</summary>
    internal struct WNODE_HEADER
    {
        internal uint BufferSize;
        internal uint ProviderId;
        internal _Anonymous1_e__Union Anonymous1;
        internal _Anonymous2_e__Union Anonymous2;
        internal Guid Guid;
        /// <summary>The timestamp clock: 1 QPC, 2 system time, 3 CPU cycle counter.</summary>
        internal uint ClientContext;
        internal uint Flags;

        [StructLayout(LayoutKind.Explicit)]
        internal struct _Anonymous1_e__Union
        {
            [FieldOffset(0)]
            internal ulong HistoricalContext;
            [FieldOffset(0)]
            internal _Anonymous_e__Struct Anonymous;

            internal struct _Anonymous_e__Struct
            {
                internal uint Version;
                internal uint Linkage;
            }
        }

        [StructLayout(LayoutKind.Explicit)]
        internal struct _Anonymous2_e__Union
        {
            [FieldOffset(0)]
            internal uint CountLost;
            [FieldOffset(0)]
            internal HANDLE KernelHandle;
            [FieldOffset(0)]
            internal long TimeStamp;
        }
    }

    /// <summary>
    /// A trace session's settings; the logger and log file names follow the struct in the same
    /// block, at LoggerNameOffset and LogFileNameOffset (120 bytes in a 64-bit process).
    /// </summary>
    internal struct EVENT_TRACE_PROPERTIES
    {
        internal WNODE_HEADER Wnode;
        internal uint BufferSize;
        internal uint MinimumBuffers;
        internal uint MaximumBuffers;
        internal uint MaximumFileSize;
        internal uint LogFileMode;
        internal uint FlushTimer;
        internal EVENT_TRACE_FLAG EnableFlags;
        internal _Anonymous_e__Union Anonymous;
        internal uint NumberOfBuffers;
        internal uint FreeBuffers;
        internal uint EventsLost;
        internal uint BuffersWritten;
        internal uint LogBuffersLost;
        internal uint RealTimeBuffersLost;
        internal HANDLE LoggerThreadId;
        internal uint LogFileNameOffset;
        internal uint LoggerNameOffset;

        [StructLayout(LayoutKind.Explicit)]
        internal struct _Anonymous_e__Union
        {
            [FieldOffset(0)]
            internal int AgeLimit;
            [FieldOffset(0)]
            internal int FlushThreshold;
        }
    }

    /// <summary>One item of an event's extended data; DataPtr points at DataSize bytes.</summary>
    internal struct EVENT_HEADER_EXTENDED_DATA_ITEM
    {
        internal ushort Reserved1;
        internal ushort ExtType;
        internal _Anonymous_e__Struct Anonymous;
        internal ushort DataSize;
        internal ulong DataPtr;

        /// <summary>Bit 0 is Linkage; the other 15 bits are reserved.</summary>
        internal struct _Anonymous_e__Struct
        {
            internal ushort _bitfield;
        }
    }

    /// <summary>The 48-byte header of a classic (MOF) trace event.</summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct EVENT_TRACE_HEADER
    {
        [FieldOffset(0)]
        internal ushort Size;
        [FieldOffset(2)]
        internal ushort FieldTypeFlags;
        [FieldOffset(2)]
        internal byte HeaderType;
        [FieldOffset(3)]
        internal byte MarkerFlags;
        [FieldOffset(4)]
        internal uint Version;
        [FieldOffset(4)]
        internal _Class_e__Struct Class;
        [FieldOffset(8)]
        internal uint ThreadId;
        [FieldOffset(12)]
        internal uint ProcessId;
        [FieldOffset(16)]
        internal long TimeStamp;
        [FieldOffset(24)]
        internal Guid Guid;
        [FieldOffset(24)]
        internal ulong GuidPtr;
        [FieldOffset(40)]
        internal uint KernelTime;
        [FieldOffset(44)]
        internal uint UserTime;
        [FieldOffset(40)]
        internal ulong ProcessorTime;
        [FieldOffset(40)]
        internal uint ClientContext;
        [FieldOffset(44)]
        internal uint Flags;

        internal struct _Class_e__Struct
        {
            internal byte Type;
            internal byte Level;
            internal ushort Version;
        }
    }

    /// <summary>A trace session, as StartTrace returns it.</summary>
    internal readonly partial struct CONTROLTRACE_HANDLE
    {
        internal readonly ulong Value;

        internal CONTROLTRACE_HANDLE(ulong value) => Value = value;
    }

    /// <summary>A consumer's trace, as OpenTrace returns it.</summary>
    internal readonly partial struct PROCESSTRACE_HANDLE
    {
        internal readonly ulong Value;

        internal PROCESSTRACE_HANDLE(ulong value) => Value = value;

        internal static PROCESSTRACE_HANDLE INVALID_PROCESSTRACE_HANDLE => new(ulong.MaxValue);

        internal bool IsInvalid => Value == ulong.MaxValue;
    }

    /// <summary>The session's description in a log file or real-time stream (280 bytes in a 64-bit process).</summary>
    internal struct TRACE_LOGFILE_HEADER
    {
        internal uint BufferSize;
        internal uint Version;
        internal uint ProviderVersion;
        internal uint NumberOfProcessors;
        internal long EndTime;
        internal uint TimerResolution;
        internal uint MaximumFileSize;
        internal uint LogFileMode;
        internal uint BuffersWritten;
        internal _Anonymous_e__Union Anonymous;
        internal PWSTR LoggerName;
        internal PWSTR LogFileName;
        internal Windows.Win32.System.Time.TIME_ZONE_INFORMATION TimeZone;
        internal long BootTime;
        internal long PerfFreq;
        internal long StartTime;
        internal uint ReservedFlags;
        internal uint BuffersLost;

        [StructLayout(LayoutKind.Explicit)]
        internal struct _Anonymous_e__Union
        {
            [FieldOffset(0)]
            internal Guid LogInstanceGuid;
            [FieldOffset(0)]
            internal _Anonymous_e__Struct Anonymous;

            internal struct _Anonymous_e__Struct
            {
                internal uint StartBuffers;
                internal uint PointerSize;
                internal uint EventsLost;
                internal uint CpuSpeedInMHz;
            }
        }
    }

    /// <summary>
    /// What OpenTrace consumes: a log file or, with PROCESS_TRACE_MODE_REAL_TIME, a session by
    /// LoggerName; with PROCESS_TRACE_MODE_EVENT_RECORD each event goes to EventRecordCallback
    /// (448 bytes in a 64-bit process).
    /// </summary>
    internal unsafe struct EVENT_TRACE_LOGFILEW
    {
        internal PWSTR LogFileName;
        internal PWSTR LoggerName;
        internal long CurrentTime;
        internal uint BuffersRead;
        internal _Anonymous1_e__Union Anonymous1;
        internal EVENT_TRACE CurrentEvent;
        internal TRACE_LOGFILE_HEADER LogfileHeader;
        /// <summary>Called after each buffer; returning 0 ends ProcessTrace.</summary>
        internal delegate* unmanaged[Stdcall]<EVENT_TRACE_LOGFILEW*, uint> BufferCallback;
        internal uint BufferSize;
        internal uint Filled;
        internal uint EventsLost;
        internal _Anonymous2_e__Union Anonymous2;
        internal uint IsKernelTrace;
        internal void* Context;

        [StructLayout(LayoutKind.Explicit)]
        internal struct _Anonymous1_e__Union
        {
            [FieldOffset(0)]
            internal uint LogFileMode;
            [FieldOffset(0)]
            internal uint ProcessTraceMode;
        }

        [StructLayout(LayoutKind.Explicit)]
        internal struct _Anonymous2_e__Union
        {
            [FieldOffset(0)]
            internal delegate* unmanaged[Stdcall]<EVENT_TRACE*, void> EventCallback;
            [FieldOffset(0)]
            internal delegate* unmanaged[Stdcall]<EVENT_RECORD*, void> EventRecordCallback;
        }
    }
}
