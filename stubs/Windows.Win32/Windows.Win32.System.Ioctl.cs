/*
 * Stands in for the CsWin32-generated interop of Windows.Win32.System.Ioctl: the storage property
 * query (IOCTL_STORAGE_QUERY_PROPERTY with STORAGE_PROPERTY_QUERY and STORAGE_DEVICE_DESCRIPTOR) and
 * the BypassIO query structures of FSCTL_MANAGE_BYPASS_IO, with the layouts and values of
 * winioctl.h.
 */
#pragma warning disable CS0649 // fields are written by native code
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32
{
    internal static partial class PInvoke
    {
        internal const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;
    }
}

namespace Windows.Win32.System.Ioctl
{
    internal enum STORAGE_PROPERTY_ID
    {
        StorageDeviceProperty = 0,
        StorageAdapterProperty = 1,
        StorageDeviceIdProperty = 2,
        StorageDeviceUniqueIdProperty = 3,
        StorageDeviceWriteCacheProperty = 4,
        StorageMiniportProperty = 5,
        StorageAccessAlignmentProperty = 6,
        StorageDeviceSeekPenaltyProperty = 7,
        StorageDeviceTrimProperty = 8,
    }

    internal enum STORAGE_QUERY_TYPE
    {
        PropertyStandardQuery = 0,
        PropertyExistsQuery = 1,
        PropertyMaskQuery = 2,
        PropertyQueryMaxDefined = 3,
    }

    internal struct STORAGE_PROPERTY_QUERY
    {
        internal STORAGE_PROPERTY_ID PropertyId;
        internal STORAGE_QUERY_TYPE QueryType;
        internal _AdditionalParameters_e__FixedBuffer AdditionalParameters;

        [InlineArray(1)]
        internal struct _AdditionalParameters_e__FixedBuffer
        {
            private byte _0;
        }
    }

    internal enum STORAGE_BUS_TYPE
    {
        BusTypeUnknown = 0,
        BusTypeScsi = 1,
        BusTypeAtapi = 2,
        BusTypeAta = 3,
        BusType1394 = 4,
        BusTypeSsa = 5,
        BusTypeFibre = 6,
        BusTypeUsb = 7,
        BusTypeRAID = 8,
        BusTypeiScsi = 9,
        BusTypeSas = 10,
        BusTypeSata = 11,
        BusTypeSd = 12,
        BusTypeMmc = 13,
        BusTypeVirtual = 14,
        BusTypeFileBackedVirtual = 15,
        BusTypeSpaces = 16,
        BusTypeNvme = 17,
        BusTypeSCM = 18,
        BusTypeUfs = 19,
        BusTypeMax = 20,
        BusTypeMaxReserved = 127,
    }

    /// <summary>The fixed head of the descriptor; the id strings follow at their offsets.</summary>
    internal struct STORAGE_DEVICE_DESCRIPTOR
    {
        internal uint Version;
        internal uint Size;
        internal byte DeviceType;
        internal byte DeviceTypeModifier;
        internal BOOLEAN RemovableMedia;
        internal BOOLEAN CommandQueueing;
        internal uint VendorIdOffset;
        internal uint ProductIdOffset;
        internal uint ProductRevisionOffset;
        internal uint SerialNumberOffset;
        internal STORAGE_BUS_TYPE BusType;
        internal uint RawPropertiesLength;
        internal _RawDeviceProperties_e__FixedBuffer RawDeviceProperties;

        [InlineArray(1)]
        internal struct _RawDeviceProperties_e__FixedBuffer
        {
            private byte _0;
        }
    }

    internal enum FS_BPIO_OPERATIONS
    {
        FS_BPIO_OP_ENABLE = 1,
        FS_BPIO_OP_DISABLE = 2,
        FS_BPIO_OP_QUERY = 3,
        FS_BPIO_OP_VOLUME_STACK_PAUSE = 4,
        FS_BPIO_OP_VOLUME_STACK_RESUME = 5,
        FS_BPIO_OP_STREAM_PAUSE = 6,
        FS_BPIO_OP_STREAM_RESUME = 7,
        FS_BPIO_OP_GET_INFO = 8,
        FS_BPIO_OP_MAX_OPERATION = 9,
    }

    internal enum FS_BPIO_INFLAGS
    {
        FSBPIO_INFL_None = 0,
        FSBPIO_INFL_SKIP_STORAGE_STACK_QUERY = 1,
    }

    internal enum FS_BPIO_OUTFLAGS
    {
        FSBPIO_OUTFL_None = 0,
        FSBPIO_OUTFL_VOLUME_STACK_BYPASS_PAUSED = 1,
        FSBPIO_OUTFL_STREAM_BYPASS_PAUSED = 2,
        FSBPIO_OUTFL_FILTER_ATTACH_BLOCKED = 4,
        FSBPIO_OUTFL_COMPATIBLE_STORAGE_DRIVER = 8,
    }

    internal struct FS_BPIO_INPUT
    {
        internal FS_BPIO_OPERATIONS Operation;
        internal FS_BPIO_INFLAGS InFlags;
        internal ulong Reserved1;
        internal ulong Reserved2;
    }

    /// <summary>OpStatus 0 means success; otherwise the failing driver and reason are filled.</summary>
    internal struct FS_BPIO_RESULTS
    {
        internal uint OpStatus;
        internal uint FailingDriverNameLen;
        internal __char_32 FailingDriverName;
        internal uint FailureReasonLen;
        internal __char_128 FailureReason;
    }

    internal struct FS_BPIO_INFO
    {
        internal uint ActiveBypassIoCount;
        internal ushort StorageDriverNameLen;
        internal __char_32 StorageDriverName;
    }

    /// <summary>The union after the fixed head holds the result of the requested operation.</summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct FS_BPIO_OUTPUT
    {
        [FieldOffset(0)]
        internal FS_BPIO_OPERATIONS Operation;
        [FieldOffset(4)]
        internal FS_BPIO_OUTFLAGS OutFlags;
        [FieldOffset(8)]
        internal ulong Reserved1;
        [FieldOffset(16)]
        internal ulong Reserved2;
        [FieldOffset(24)]
        internal FS_BPIO_RESULTS Enable;
        [FieldOffset(24)]
        internal FS_BPIO_RESULTS Query;
        [FieldOffset(24)]
        internal FS_BPIO_RESULTS VolumeStackResume;
        [FieldOffset(24)]
        internal FS_BPIO_RESULTS StreamResume;
        [FieldOffset(24)]
        internal FS_BPIO_INFO GetInfo;
    }
}
