/*
 * Declares the memory layouts that native COM calls use to describe type libraries, types and
 * variables, and the flag set used to open storage. Nothing here runs: native code fills or reads
 * each struct, so field order, field types and enum widths have to match the native layouts
 * exactly. TYPEDESC and VARDESC_unmanaged each hold an overlapping union, and a tag field in the
 * same struct chooses which union member is live, so check the tag before reading any union
 * member.
 */
namespace Windows.Win32.System.Com
{
    /// <summary>
    /// These flags are OR-ed together. STGM_DIRECT, STGM_READ and STGM_FAILIFTHERE are zero, so
    /// HasFlag on any of them is always true; they are the defaults left when no other bit is set.
    /// Share modes are values, not separate bits: STGM_SHARE_DENY_READ is 0x30, which equals
    /// STGM_SHARE_EXCLUSIVE | STGM_SHARE_DENY_WRITE, so compare the field masked with 0x70 instead
    /// of testing one bit.
    /// </summary>
    [global::System.Flags]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal enum STGM : uint
    {
        STGM_DIRECT = 0x00000000,
        STGM_TRANSACTED = 0x00010000,
        STGM_SIMPLE = 0x08000000,
        STGM_READ = 0x00000000,
        /// <summary>
        /// The access mode lives in the low two bits (0 read, 1 write, 2 read and write), so mask
        /// the value with 0x3 before comparing.
        /// </summary>
        STGM_WRITE = 0x00000001,
        STGM_READWRITE = 0x00000002,
        STGM_SHARE_DENY_NONE = 0x00000040,
        STGM_SHARE_DENY_READ = 0x00000030,
        STGM_SHARE_DENY_WRITE = 0x00000020,
        STGM_SHARE_EXCLUSIVE = 0x00000010,
        STGM_PRIORITY = 0x00040000,
        STGM_DELETEONRELEASE = 0x04000000,
        STGM_NOSCRATCH = 0x00100000,
        STGM_CREATE = 0x00001000,
        STGM_CONVERT = 0x00020000,
        STGM_FAILIFTHERE = 0x00000000,
        STGM_NOSNAPSHOT = 0x00200000,
        STGM_DIRECT_SWMR = 0x00400000,
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal enum SYSKIND : int
    {
        SYS_WIN16 = 0,
        SYS_WIN32 = 1,
        SYS_MAC = 2,
        SYS_WIN64 = 3,
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct TLIBATTR
    {
        internal global::System.Guid guid;
        internal uint lcid;
        internal Windows.Win32.System.Com.SYSKIND syskind;
        internal ushort wMajorVerNum;
        internal ushort wMinorVerNum;
        internal ushort wLibFlags;
    }

    /// <summary>
    /// cFuncs, cVars and cImplTypes are 16-bit counts, so each is at most 65535. tdescAlias only
    /// carries meaning when typekind is TKIND_ALIAS.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct TYPEATTR
    {
        internal global::System.Guid guid;
        internal uint lcid;
        internal uint dwReserved;
        internal int memidConstructor;
        internal int memidDestructor;
        internal Windows.Win32.Foundation.PWSTR lpstrSchema;
        internal uint cbSizeInstance;
        internal Windows.Win32.System.Com.TYPEKIND typekind;
        internal ushort cFuncs;
        internal ushort cVars;
        internal ushort cImplTypes;
        internal ushort cbSizeVft;
        internal ushort cbAlignment;
        internal ushort wTypeFlags;
        internal ushort wMajorVerNum;
        internal ushort wMinorVerNum;
        internal Windows.Win32.System.Com.TYPEDESC tdescAlias;
        internal Windows.Win32.System.Com.IDLDESC idldescType;
    }

    /// <summary>
    /// vt names the kind of type, and for a pointer kind lptdesc leads to the pointed-to type. A
    /// pointer to a pointer to a 32-bit int is therefore a chain of three TYPEDESC nodes, ending at
    /// the int.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct TYPEDESC
    {
        internal Windows.Win32.System.Com.TYPEDESC._Anonymous_e__Union Anonymous;
        internal Windows.Win32.System.Variant.VARENUM vt;

        /// <summary>
        /// All members sit at offset 0, so the union is pointer-sized (8 bytes in a 64-bit process)
        /// and writing one member overwrites the others. Only the member that vt selects may be
        /// read.
        /// </summary>
        [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
        internal struct _Anonymous_e__Union
        {
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal unsafe Windows.Win32.System.Com.TYPEDESC* lptdesc;
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal unsafe Windows.Win32.System.Ole.ARRAYDESC* lpadesc;
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal uint hreftype;
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal enum TYPEKIND : int
    {
        TKIND_ENUM = 0,
        TKIND_RECORD = 1,
        TKIND_MODULE = 2,
        TKIND_INTERFACE = 3,
        TKIND_DISPATCH = 4,
        TKIND_COCLASS = 5,
        TKIND_ALIAS = 6,
        TKIND_UNION = 7,
        /// <summary>
        /// This is a count of the kinds above, not a kind itself; valid typekind values are below
        /// 8.
        /// </summary>
        TKIND_MAX = 8,
    }

    /// <summary>
    /// varkind selects the union member: VAR_PERINSTANCE uses oInst, the byte offset of the field
    /// within an instance, and VAR_CONST uses lpvarValue, a pointer to the constant's value.
    /// Copying this struct copies the addresses, not the data behind them.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal struct VARDESC_unmanaged
    {
        internal int memid;
        internal Windows.Win32.Foundation.PWSTR lpstrSchema;
        internal Windows.Win32.System.Com.VARDESC_unmanaged._Anonymous_e__Union_unmanaged Anonymous;
        internal Windows.Win32.System.Com.ELEMDESC_unmanaged elemdescVar;
        internal Windows.Win32.System.Com.VARFLAGS wVarFlags;
        internal Windows.Win32.System.Com.VARKIND varkind;

        [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
        internal struct _Anonymous_e__Union_unmanaged
        {
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal uint oInst;
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal unsafe Windows.Win32.System.Variant.VARIANT_unmanaged* lpvarValue;
        }
    }

    /// <summary>
    /// Each member is a single distinct bit from 0x0001 to 0x1000, so any combination can be OR-ed
    /// and tested bit by bit. The enum is 16 bits wide to match its native field.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal enum VARFLAGS : ushort
    {
        VARFLAG_FREADONLY = 0x0001,
        VARFLAG_FSOURCE = 0x0002,
        VARFLAG_FBINDABLE = 0x0004,
        VARFLAG_FREQUESTEDIT = 0x0008,
        VARFLAG_FDISPLAYBIND = 0x0010,
        VARFLAG_FDEFAULTBIND = 0x0020,
        VARFLAG_FHIDDEN = 0x0040,
        VARFLAG_FRESTRICTED = 0x0080,
        VARFLAG_FDEFAULTCOLLELEM = 0x0100,
        VARFLAG_FUIDEFAULT = 0x0200,
        VARFLAG_FNONBROWSABLE = 0x0400,
        VARFLAG_FREPLACEABLE = 0x0800,
        VARFLAG_FIMMEDIATEBIND = 0x1000,
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
    internal enum VARKIND : int
    {
        VAR_PERINSTANCE = 0,
        VAR_STATIC = 1,
        VAR_CONST = 2,
        VAR_DISPATCH = 3,
    }
}
