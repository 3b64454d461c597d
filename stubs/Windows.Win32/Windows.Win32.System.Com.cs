/*
 * Stands in for the CsWin32-generated interop of Windows.Win32.System.Com: the types the partial
 * COM declarations in the core project refer to (the unmanaged IUnknown, IDispatch and IStream
 * structs, SAFEARRAY, CY, BLOB, STATSTG, IDLDESC, ELEMDESC and PARAMDESC), with the layouts of
 * objidl.h, oaidl.h and wtypes.h. The unmanaged interface structs are laid out as a vtable pointer;
 * IUnknown's three methods call through it.
 */
#pragma warning disable CS0649 // fields are written by native code
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace Windows.Win32.System.Com
{
    /// <summary>Any COM object, seen as its vtable pointer.</summary>
    [Guid("00000000-0000-0000-C000-000000000046")]
    internal unsafe partial struct IUnknown : IComIID
    {
        private void** lpVtbl;

        internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
            => ((delegate* unmanaged[Stdcall]<IUnknown*, Guid*, void**, HRESULT>)lpVtbl[0])((IUnknown*)Unsafe.AsPointer(ref this), riid, ppvObject);

        internal uint AddRef()
            => ((delegate* unmanaged[Stdcall]<IUnknown*, uint>)lpVtbl[1])((IUnknown*)Unsafe.AsPointer(ref this));

        internal uint Release()
            => ((delegate* unmanaged[Stdcall]<IUnknown*, uint>)lpVtbl[2])((IUnknown*)Unsafe.AsPointer(ref this));

        internal static readonly Guid IID_Guid = new(0x00000000, 0x0000, 0x0000, 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46);

        static ref readonly Guid IComIID.Guid => ref IID_Guid;
    }

    [Guid("00020400-0000-0000-C000-000000000046")]
    internal unsafe partial struct IDispatch_unmanaged : IComIID
    {
        private void** lpVtbl;

        internal static readonly Guid IID_Guid = new(0x00020400, 0x0000, 0x0000, 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46);

        static ref readonly Guid IComIID.Guid => ref IID_Guid;
    }

    [Guid("0000000C-0000-0000-C000-000000000046")]
    internal unsafe partial struct IStream_unmanaged : IComIID
    {
        private void** lpVtbl;

        internal static readonly Guid IID_Guid = new(0x0000000C, 0x0000, 0x0000, 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46);

        static ref readonly Guid IComIID.Guid => ref IID_Guid;
    }

    /// <summary>Currency: a 64-bit integer scaled by 10,000.</summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct CY
    {
        [FieldOffset(0)]
        internal _Anonymous_e__Struct Anonymous;
        [FieldOffset(0)]
        internal long int64;

        internal struct _Anonymous_e__Struct
        {
            internal uint Lo;
            internal int Hi;
        }
    }

    internal unsafe struct BLOB
    {
        internal uint cbSize;
        internal byte* pBlobData;
    }

    internal struct SAFEARRAYBOUND
    {
        internal uint cElements;
        internal int lLbound;
    }

    /// <summary>cDims bounds follow in rgsabound; this declaration holds one.</summary>
    internal unsafe struct SAFEARRAY
    {
        internal ushort cDims;
        internal ushort fFeatures;
        internal uint cbElements;
        internal uint cLocks;
        internal void* pvData;
        internal _rgsabound_e__FixedBuffer rgsabound;

        [InlineArray(1)]
        internal struct _rgsabound_e__FixedBuffer
        {
            private SAFEARRAYBOUND _0;
        }
    }

    /// <summary>What IStorage::Stat and IEnumSTATSTG::Next report for a storage element.</summary>
    internal struct STATSTG
    {
        internal PWSTR pwcsName;
        internal uint type;
        internal ulong cbSize;
        internal FILETIME mtime;
        internal FILETIME ctime;
        internal FILETIME atime;
        internal STGM grfMode;
        internal uint grfLocksSupported;
        internal Guid clsid;
        internal uint grfStateBits;
        internal uint reserved;
    }

    [Flags]
    internal enum IDLFLAGS : ushort
    {
        IDLFLAG_NONE = 0,
        IDLFLAG_FIN = 1,
        IDLFLAG_FOUT = 2,
        IDLFLAG_FLCID = 4,
        IDLFLAG_FRETVAL = 8,
    }

    internal struct IDLDESC
    {
        internal nuint dwReserved;
        internal IDLFLAGS wIDLFlags;
    }

    [Flags]
    internal enum PARAMFLAGS : ushort
    {
        PARAMFLAG_NONE = 0,
        PARAMFLAG_FIN = 1,
        PARAMFLAG_FOUT = 2,
        PARAMFLAG_FLCID = 4,
        PARAMFLAG_FRETVAL = 8,
        PARAMFLAG_FOPT = 16,
        PARAMFLAG_FHASDEFAULT = 32,
        PARAMFLAG_FHASCUSTDATA = 64,
    }

    internal struct PARAMDESCEX_unmanaged
    {
        internal uint cBytes;
        internal Windows.Win32.System.Variant.VARIANT_unmanaged varDefaultValue;
    }

    internal unsafe struct PARAMDESC_unmanaged
    {
        internal PARAMDESCEX_unmanaged* pparamdescex;
        internal PARAMFLAGS wParamFlags;
    }

    /// <summary>A type and, in a union, either its IDL flags or its parameter description.</summary>
    internal struct ELEMDESC_unmanaged
    {
        internal TYPEDESC tdesc;
        internal _Anonymous_e__Union_unmanaged Anonymous;

        [StructLayout(LayoutKind.Explicit)]
        internal struct _Anonymous_e__Union_unmanaged
        {
            [FieldOffset(0)]
            internal IDLDESC idldesc;
            [FieldOffset(0)]
            internal PARAMDESC_unmanaged paramdesc;
        }
    }
}
