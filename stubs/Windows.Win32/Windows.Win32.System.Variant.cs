/*
 * Stands in for the CsWin32-generated interop of Windows.Win32.System.Variant: the VARENUM type tags
 * and the VARIANT layout (a tag, three reserved words and an 8-byte or two-pointer union, or the
 * whole as a DECIMAL), as in wtypes.h and oaidl.h.
 */
#pragma warning disable CS0649 // fields are written by native code
using System;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.System.Variant
{
    internal enum VARENUM : ushort
    {
        VT_EMPTY = 0,
        VT_NULL = 1,
        VT_I2 = 2,
        VT_I4 = 3,
        VT_R4 = 4,
        VT_R8 = 5,
        VT_CY = 6,
        VT_DATE = 7,
        VT_BSTR = 8,
        VT_DISPATCH = 9,
        VT_ERROR = 10,
        VT_BOOL = 11,
        VT_VARIANT = 12,
        VT_UNKNOWN = 13,
        VT_DECIMAL = 14,
        VT_I1 = 16,
        VT_UI1 = 17,
        VT_UI2 = 18,
        VT_UI4 = 19,
        VT_I8 = 20,
        VT_UI8 = 21,
        VT_INT = 22,
        VT_UINT = 23,
        VT_VOID = 24,
        VT_HRESULT = 25,
        VT_PTR = 26,
        VT_SAFEARRAY = 27,
        VT_CARRAY = 28,
        VT_USERDEFINED = 29,
        VT_LPSTR = 30,
        VT_LPWSTR = 31,
        VT_RECORD = 36,
        VT_INT_PTR = 37,
        VT_UINT_PTR = 38,
        VT_FILETIME = 64,
        VT_BLOB = 65,
        VT_STREAM = 66,
        VT_STORAGE = 67,
        VT_STREAMED_OBJECT = 68,
        VT_STORED_OBJECT = 69,
        VT_BLOB_OBJECT = 70,
        VT_CF = 71,
        VT_CLSID = 72,
        VT_VERSIONED_STREAM = 73,
        VT_BSTR_BLOB = 0x0FFF,
        VT_ILLEGALMASKED = 0x0FFF,
        VT_TYPEMASK = 0x0FFF,
        VT_VECTOR = 0x1000,
        VT_ARRAY = 0x2000,
        VT_BYREF = 0x4000,
        VT_RESERVED = 0x8000,
        VT_ILLEGAL = 0xFFFF,
    }

    /// <summary>The tag selects the live union member; 16 bytes in a 32-bit process, 24 in a 64-bit one.</summary>
    internal struct VARIANT_unmanaged
    {
        internal _Anonymous_e__Union Anonymous;

        [StructLayout(LayoutKind.Explicit)]
        internal struct _Anonymous_e__Union
        {
            [FieldOffset(0)]
            internal _Anonymous_e__Struct Anonymous;
            [FieldOffset(0)]
            internal DECIMAL decVal;

            internal struct _Anonymous_e__Struct
            {
                internal VARENUM vt;
                internal ushort wReserved1;
                internal ushort wReserved2;
                internal ushort wReserved3;
                internal _Anonymous_e__Union Anonymous;

                [StructLayout(LayoutKind.Explicit)]
                internal unsafe struct _Anonymous_e__Union
                {
                    [FieldOffset(0)]
                    internal long llVal;
                    [FieldOffset(0)]
                    internal int lVal;
                    [FieldOffset(0)]
                    internal byte bVal;
                    [FieldOffset(0)]
                    internal short iVal;
                    [FieldOffset(0)]
                    internal float fltVal;
                    [FieldOffset(0)]
                    internal double dblVal;
                    [FieldOffset(0)]
                    internal VARIANT_BOOL boolVal;
                    [FieldOffset(0)]
                    internal int scode;
                    [FieldOffset(0)]
                    internal Windows.Win32.System.Com.CY cyVal;
                    [FieldOffset(0)]
                    internal double date;
                    [FieldOffset(0)]
                    internal BSTR bstrVal;
                    [FieldOffset(0)]
                    internal Windows.Win32.System.Com.IUnknown* punkVal;
                    [FieldOffset(0)]
                    internal Windows.Win32.System.Com.IDispatch_unmanaged* pdispVal;
                    [FieldOffset(0)]
                    internal Windows.Win32.System.Com.SAFEARRAY* parray;
                    [FieldOffset(0)]
                    internal void* byref;
                    [FieldOffset(0)]
                    internal _Anonymous_e__Struct Anonymous;

                    /// <summary>VT_RECORD: the record and its IRecordInfo, two pointers side by side.</summary>
                    internal struct _Anonymous_e__Struct
                    {
                        internal void* pvRecord;
                        internal void* pRecInfo;
                    }
                }
            }
        }
    }
}
