/*
 * Declares the layout of a property value that native code reads and writes: a tag followed by a
 * union of scalars, strings, interface pointers, counted arrays and by-reference pointers. Also
 * declares the counted-array and blob structs that the union embeds. Each counted array pairs an
 * element count with a pointer to that many elements, so a vector value is a tag plus one such
 * pair. The tag is the only record of which union member is live, so writers set the member and
 * the tag together, and readers check the tag first. None of these structs frees what its pointers
 * reference.
 */
namespace Windows.Win32.System.Com.StructuredStorage
{
    /// <summary>
    /// cbSize counts bytes at pData, so a 10-byte payload has cbSize 10. Unlike the counted arrays
    /// below, the count here is in bytes, not elements.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct BSTRBLOB
    {
        internal uint cbSize;
        internal unsafe byte* pData;
    }

    /// <summary>
    /// cElems counts elements, not bytes: a CABOOL with cElems 3 spans three VARIANT_BOOL values,
    /// which is 6 bytes. Every CA struct below uses the same count-and-pointer pair; only the
    /// pointer's element type differs.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct CABOOL
    {
        internal uint cElems;
        internal unsafe Windows.Win32.Foundation.VARIANT_BOOL* pElems;
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct CABSTR
    {
        internal uint cElems;
        internal unsafe Windows.Win32.Foundation.BSTR* pElems;
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct CABSTRBLOB
    {
        internal uint cElems;
        internal unsafe Windows.Win32.System.Com.StructuredStorage.BSTRBLOB* pElems;
    }

    /// <summary>
    /// pElems is a PSTR but points at cElems single-byte chars, so read exactly cElems bytes from
    /// it.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct CAC
    {
        internal uint cElems;
        internal Windows.Win32.Foundation.PSTR pElems;
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct CACLIPDATA
    {
        internal uint cElems;
        internal unsafe Windows.Win32.System.Com.StructuredStorage.CLIPDATA* pElems;
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct CACLSID
    {
        internal uint cElems;
        internal unsafe global::System.Guid* pElems;
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct CACY
    {
        internal uint cElems;
        internal unsafe Windows.Win32.System.Com.CY* pElems;
    }

    /// <summary>
    /// This has the same layout as CADBL; only the tag in the enclosing PROPVARIANT tells a date
    /// vector from a double vector.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct CADATE
    {
        internal uint cElems;
        internal unsafe double* pElems;
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct CADBL
    {
        internal uint cElems;
        internal unsafe double* pElems;
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct CAFILETIME
    {
        internal uint cElems;
        internal unsafe global::System.Runtime.InteropServices.ComTypes.FILETIME* pElems;
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct CAFLT
    {
        internal uint cElems;
        internal unsafe float* pElems;
    }

    /// <summary>
    /// The elements are signed 64-bit integers; CAUH has the same layout with unsigned elements.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct CAH
    {
        internal uint cElems;
        internal unsafe long* pElems;
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct CAI
    {
        internal uint cElems;
        internal unsafe short* pElems;
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct CAL
    {
        internal uint cElems;
        internal unsafe int* pElems;
    }

    /// <summary>
    /// This is an array of string pointers: cElems counts strings, and each element points at its
    /// own text, so the characters are not stored in the array itself.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct CALPSTR
    {
        internal uint cElems;
        internal unsafe Windows.Win32.Foundation.PSTR* pElems;
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct CALPWSTR
    {
        internal uint cElems;
        internal unsafe Windows.Win32.Foundation.PWSTR* pElems;
    }

    /// <summary>
    /// Each element is a full property value with its own tag, so one vector can hold values of
    /// different kinds, and any element may itself hold another vector.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct CAPROPVARIANT_unmanaged
    {
        internal uint cElems;
        internal unsafe Windows.Win32.System.Com.StructuredStorage.PROPVARIANT_unmanaged* pElems;
    }

    /// <summary>
    /// This has the same layout as CAL; only the tag marks the elements as status codes.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct CASCODE
    {
        internal uint cElems;
        internal unsafe int* pElems;
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct CAUB
    {
        internal uint cElems;
        internal unsafe byte* pElems;
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct CAUH
    {
        internal uint cElems;
        internal unsafe ulong* pElems;
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct CAUI
    {
        internal uint cElems;
        internal unsafe ushort* pElems;
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct CAUL
    {
        internal uint cElems;
        internal unsafe uint* pElems;
    }

    /// <summary>
    /// cbSize is a byte count, ulClipFmt identifies the clipboard format and pClipData points at
    /// the bytes. The struct holds no data inline.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct CLIPDATA
    {
        internal uint cbSize;
        internal int ulClipFmt;
        internal unsafe byte* pClipData;
    }

    /// <summary>
    /// A fixed-size tagged value passed to and from native property calls. Assigning it to another
    /// variable copies only the pointers inside it. The two copies then reference the same strings,
    /// arrays or interfaces, and freeing through one leaves the other dangling.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct PROPVARIANT
    {
        internal Windows.Win32.System.Com.StructuredStorage.PROPVARIANT._Anonymous_e__Union Anonymous;

        [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
        internal struct _Anonymous_e__Union
        {
            /// <summary>
            /// The tagged struct and decVal both begin at offset 0, so they share the bytes where
            /// vt lives.
            /// </summary>
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal Windows.Win32.System.Com.StructuredStorage.PROPVARIANT._Anonymous_e__Union._Anonymous_e__Struct_unmanaged Anonymous;
            /// <summary>
            /// Writing decVal overwrites the bytes that hold vt, so store the decimal first and set
            /// vt afterwards; the reverse order loses the tag.
            /// </summary>
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal Windows.Win32.Foundation.DECIMAL decVal;

            [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
            internal struct _Anonymous_e__Struct_unmanaged
            {
                /// <summary>
                /// vt selects the live member below. A plain scalar kind picks the scalar field (a
                /// 32-bit signed int uses lVal). The vector flag combined with that kind picks the
                /// matching counted array (cal), and the by-reference flag combined with it picks
                /// the matching pointer (plVal). A zero tag means no member should be read.
                /// </summary>
                internal Windows.Win32.System.Variant.VARENUM vt;
                /// <summary>
                /// The three reserved words sit between the tag and the value union, so the union
                /// starts after them.
                /// </summary>
                internal ushort wReserved1;
                internal ushort wReserved2;
                internal ushort wReserved3;
                internal Windows.Win32.System.Com.StructuredStorage.PROPVARIANT._Anonymous_e__Union._Anonymous_e__Struct_unmanaged._Anonymous_e__Union_unmanaged Anonymous;

                /// <summary>
                /// Every member is at offset 0, so the union is as wide as its largest member. In a
                /// 64-bit process a counted array such as cal takes 16 bytes (a 4-byte count, 4
                /// bytes of padding and an 8-byte pointer), so the union is at least that size.
                /// </summary>
                [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
                [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
                internal struct _Anonymous_e__Union_unmanaged
                {
                    /// <summary>
                    /// Narrow members overlap the low bytes of wider ones. After writing 0x7F to
                    /// bVal in a zeroed union, iVal, lVal and hVal all read 127 on a little-endian
                    /// machine. A stale upper byte would change those readings.
                    /// </summary>
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal Windows.Win32.Foundation.CHAR cVal;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal byte bVal;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal short iVal;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal ushort uiVal;
                    /// <summary>
                    /// lVal and intVal hold the same bits, as do ulVal and uintVal; only the tag
                    /// says which one is meant.
                    /// </summary>
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal int lVal;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal uint ulVal;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal int intVal;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal uint uintVal;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal long hVal;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal ulong uhVal;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal float fltVal;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal double dblVal;
                    /// <summary>
                    /// COM encodes true as -1 (all bits set) and false as 0, so compare against
                    /// zero rather than against 1.
                    /// </summary>
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal Windows.Win32.Foundation.VARIANT_BOOL boolVal;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal Windows.Win32.Foundation.VARIANT_BOOL __OBSOLETE__VARIANT_BOOL;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal int scode;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal Windows.Win32.System.Com.CY cyVal;
                    /// <summary>
                    /// This shares its 8 bytes with dblVal; the tag, not the bits, marks the value
                    /// as a date.
                    /// </summary>
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal double date;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal global::System.Runtime.InteropServices.ComTypes.FILETIME filetime;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal unsafe global::System.Guid* puuid;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal unsafe Windows.Win32.System.Com.StructuredStorage.CLIPDATA* pclipdata;
                    /// <summary>
                    /// bstrVal, pszVal, pwszVal and the interface pointers below hold addresses
                    /// only; the struct neither copies the text nor counts references.
                    /// </summary>
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal Windows.Win32.Foundation.BSTR bstrVal;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal Windows.Win32.System.Com.StructuredStorage.BSTRBLOB bstrblobVal;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal Windows.Win32.System.Com.BLOB blob;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal Windows.Win32.Foundation.PSTR pszVal;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal Windows.Win32.Foundation.PWSTR pwszVal;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal unsafe Windows.Win32.System.Com.IUnknown* punkVal;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal unsafe Windows.Win32.System.Com.IDispatch_unmanaged* pdispVal;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal unsafe Windows.Win32.System.Com.IStream_unmanaged* pStream;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal unsafe Windows.Win32.System.Com.StructuredStorage.IStorage_unmanaged* pStorage;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal unsafe Windows.Win32.System.Com.StructuredStorage.VERSIONEDSTREAM_unmanaged* pVersionedStream;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal unsafe Windows.Win32.System.Com.SAFEARRAY* parray;
                    /// <summary>
                    /// From here through capropvar, the members are the counted arrays for vector
                    /// kinds. Read each one only when vt names the matching vector.
                    /// </summary>
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal Windows.Win32.System.Com.StructuredStorage.CAC cac;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal Windows.Win32.System.Com.StructuredStorage.CAUB caub;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal Windows.Win32.System.Com.StructuredStorage.CAI cai;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal Windows.Win32.System.Com.StructuredStorage.CAUI caui;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal Windows.Win32.System.Com.StructuredStorage.CAL cal;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal Windows.Win32.System.Com.StructuredStorage.CAUL caul;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal Windows.Win32.System.Com.StructuredStorage.CAH cah;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal Windows.Win32.System.Com.StructuredStorage.CAUH cauh;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal Windows.Win32.System.Com.StructuredStorage.CAFLT caflt;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal Windows.Win32.System.Com.StructuredStorage.CADBL cadbl;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal Windows.Win32.System.Com.StructuredStorage.CABOOL cabool;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal Windows.Win32.System.Com.StructuredStorage.CASCODE cascode;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal Windows.Win32.System.Com.StructuredStorage.CACY cacy;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal Windows.Win32.System.Com.StructuredStorage.CADATE cadate;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal Windows.Win32.System.Com.StructuredStorage.CAFILETIME cafiletime;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal Windows.Win32.System.Com.StructuredStorage.CACLSID cauuid;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal Windows.Win32.System.Com.StructuredStorage.CACLIPDATA caclipdata;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal Windows.Win32.System.Com.StructuredStorage.CABSTR cabstr;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal Windows.Win32.System.Com.StructuredStorage.CABSTRBLOB cabstrblob;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal Windows.Win32.System.Com.StructuredStorage.CALPSTR calpstr;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal Windows.Win32.System.Com.StructuredStorage.CALPWSTR calpwstr;
                    /// <summary>
                    /// The elements are full property values, so a vector of values nests a tag and
                    /// a union inside every element.
                    /// </summary>
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal Windows.Win32.System.Com.StructuredStorage.CAPROPVARIANT_unmanaged capropvar;
                    /// <summary>
                    /// From here to the end, the members are by-reference pointers: the value lives
                    /// at the address. Reading pbVal, for example, yields an address, and the byte
                    /// must be read through it.
                    /// </summary>
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal Windows.Win32.Foundation.PSTR pcVal;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal unsafe byte* pbVal;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal unsafe short* piVal;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal unsafe ushort* puiVal;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal unsafe int* plVal;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal unsafe uint* pulVal;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal unsafe int* pintVal;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal unsafe uint* puintVal;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal unsafe float* pfltVal;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal unsafe double* pdblVal;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal unsafe Windows.Win32.Foundation.VARIANT_BOOL* pboolVal;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal unsafe Windows.Win32.Foundation.DECIMAL* pdecVal;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal unsafe int* pscode;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal unsafe Windows.Win32.System.Com.CY* pcyVal;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal unsafe double* pdate;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal unsafe Windows.Win32.Foundation.BSTR* pbstrVal;
                    /// <summary>
                    /// These are double pointers: the referenced slot itself holds an interface or
                    /// array pointer, so writing through them replaces what the caller's slot
                    /// points at.
                    /// </summary>
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal unsafe Windows.Win32.System.Com.IUnknown** ppunkVal;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal unsafe Windows.Win32.System.Com.IDispatch_unmanaged** ppdispVal;
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal unsafe Windows.Win32.System.Com.SAFEARRAY** pparray;
                    /// <summary>
                    /// Points at another full property value, whose own tag then decides how that
                    /// value is read.
                    /// </summary>
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal unsafe Windows.Win32.System.Com.StructuredStorage.PROPVARIANT_unmanaged* pvarVal;
                }
            }
        }
    }
}
