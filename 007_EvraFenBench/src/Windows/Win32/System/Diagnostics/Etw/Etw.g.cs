using System;
using System.Runtime.InteropServices;

namespace Windows.Win32.System.Diagnostics.Etw
{
    internal struct EVENT_HEADER
    {
        internal ushort Size;

        internal ushort HeaderType;

        internal ushort Flags;

        internal ushort EventProperty;

        internal uint ThreadId;

        internal uint ProcessId;

        internal long TimeStamp;

        internal Guid ProviderId;

        internal EVENT_DESCRIPTOR EventDescriptor;

        internal _Anonymous_e__Union Anonymous;

        internal Guid ActivityId;

        [StructLayout(LayoutKind.Explicit)]
        internal struct _Anonymous_e__Union
        {
            [FieldOffset(0)]
            internal _Anonymous_e__Struct Anonymous;

            [FieldOffset(0)]
            internal ulong ProcessorTime;

            internal struct _Anonymous_e__Struct
            {
                internal uint KernelTime;

                internal uint UserTime;
            }
        }
    }

    internal struct ETW_BUFFER_CONTEXT
    {
        internal _Anonymous_e__Union Anonymous;

        internal ushort LoggerId;

        [StructLayout(LayoutKind.Explicit)]
        internal struct _Anonymous_e__Union
        {
            [FieldOffset(0)]
            internal _Anonymous_e__Struct Anonymous;

            [FieldOffset(0)]
            internal ushort ProcessorIndex;

            internal struct _Anonymous_e__Struct
            {
                internal byte ProcessorNumber;

                internal byte Alignment;
            }
        }
    }

    internal struct EVENT_DESCRIPTOR
    {
        internal ushort Id;

        internal byte Version;

        internal byte Channel;

        internal byte Level;

        internal byte Opcode;

        internal ushort Task;

        internal ulong Keyword;
    }

    internal struct EVENT_RECORD
    {
        internal EVENT_HEADER EventHeader;

        internal ETW_BUFFER_CONTEXT BufferContext;

        internal ushort ExtendedDataCount;

        internal ushort UserDataLength;

        internal unsafe EVENT_HEADER_EXTENDED_DATA_ITEM* ExtendedData;

        internal unsafe void* UserData;

        internal unsafe void* UserContext;
    }

    internal enum EVENT_TRACE_CONTROL : uint
    {
        EVENT_TRACE_CONTROL_FLUSH = 3,
        EVENT_TRACE_CONTROL_QUERY = 0,
        EVENT_TRACE_CONTROL_STOP = 1,
        EVENT_TRACE_CONTROL_UPDATE = 2
    }

    internal struct EVENT_TRACE
    {
        internal EVENT_TRACE_HEADER Header;

        internal uint InstanceId;

        internal uint ParentInstanceId;

        internal Guid ParentGuid;

        internal unsafe void* MofData;

        internal uint MofLength;

        internal _Anonymous_e__Union Anonymous;

        [StructLayout(LayoutKind.Explicit)]
        internal struct _Anonymous_e__Union
        {
            [FieldOffset(0)]
            internal uint ClientContext;

            [FieldOffset(0)]
            internal ETW_BUFFER_CONTEXT BufferContext;
        }
    }
}
