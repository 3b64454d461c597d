using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Win32.Foundation;

namespace Windows.Win32.System.Com.StructuredStorage;

[Guid("0000000D-0000-0000-C000-000000000046")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
[SupportedOSPlatform("windows5.0")]
internal unsafe partial struct IEnumSTATSTG_unmanaged : IComIID
{
    private void** lpVtbl;

    internal HRESULT QueryInterface<[global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields)] T>(out T ppvObject)
        where T : class
    {
        void* local_ppvObject = default;
        try
        {
            Guid guid_d9c50e66_9656_4d05_89d3_09579da4ba73 = ComOrWinRTObjectMarshaller.GetIID<T>();
            HRESULT hr = QueryInterface(&guid_d9c50e66_9656_4d05_89d3_09579da4ba73, &local_ppvObject);
            ppvObject = local_ppvObject is null ? default! : (T)Marshal.GetObjectForIUnknown((nint)local_ppvObject);
            return hr;
        }
        finally
        {
            if (local_ppvObject is not null)
            {
                Marshal.Release((nint)local_ppvObject);
            }
        }
    }

    internal void Next(Span<STATSTG> rgelt, out uint pceltFetched)
    {
        fixed (uint* local_pceltFetched = &pceltFetched)
        fixed (STATSTG* rgelt_2 = &rgelt.GetPinnableReference())
        {
            Next(unchecked((uint)rgelt.Length), rgelt_2, local_pceltFetched);
        }
    }

    internal void Next(Span<STATSTG> rgelt)
    {
        fixed (STATSTG* rgelt_1 = &rgelt.GetPinnableReference())
        {
            Next(unchecked((uint)rgelt.Length), rgelt_1, null);
        }
    }

    internal static readonly Guid IID_Guid = new(0x0000000Du, 0x0000, 0x0000, 0xc0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46);
}

[Guid("0000000B-0000-0000-C000-000000000046")]
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.335+0eeee97a70.RR")]
[SupportedOSPlatform("windows5.0")]
internal unsafe partial struct IStorage_unmanaged : IComIID
{
    private void** lpVtbl;

    internal HRESULT QueryInterface<[global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields)] T>(out T ppvObject)
        where T : class
    {
        void* local_ppvObject = default;
        try
        {
            Guid guid_d9c50e66_9656_4d05_89d3_09579da4ba73 = ComOrWinRTObjectMarshaller.GetIID<T>();
            HRESULT hr = QueryInterface(&guid_d9c50e66_9656_4d05_89d3_09579da4ba73, &local_ppvObject);
            ppvObject = local_ppvObject is null ? default! : (T)Marshal.GetObjectForIUnknown((nint)local_ppvObject);
            return hr;
        }
        finally
        {
            if (local_ppvObject is not null)
            {
                Marshal.Release((nint)local_ppvObject);
            }
        }
    }

    [OverloadResolutionPriority(1)]
    internal void CreateStream(string pwcsName, STGM grfMode, uint reserved1, uint reserved2, out IStream_unmanaged* ppstm)
    {
        fixed (char* pwcsName_1 = pwcsName)
        {
            CreateStream((PCWSTR)pwcsName_1, grfMode, reserved1, reserved2, out ppstm);
        }
    }

    internal void OpenStream(string pwcsName, STGM grfMode, uint reserved2, out IStream_unmanaged* ppstm)
    {
        fixed (char* pwcsName_1 = pwcsName)
        {
            OpenStream((PCWSTR)pwcsName_1, null, grfMode, reserved2, out ppstm);
        }
    }

    [OverloadResolutionPriority(1)]
    internal void CreateStorage(string pwcsName, STGM grfMode, uint reserved1, uint reserved2, out IStorage_unmanaged* ppstg)
    {
        fixed (char* pwcsName_1 = pwcsName)
        {
            CreateStorage((PCWSTR)pwcsName_1, grfMode, reserved1, reserved2, out ppstg);
        }
    }

    [OverloadResolutionPriority(1)]
    internal void OpenStorage(string pwcsName, IStorage_unmanaged* pstgPriority, STGM grfMode, in ushort* snbExclude, uint reserved, out IStorage_unmanaged* ppstg)
    {
        fixed (ushort** snbExclude_1 = &snbExclude)
        fixed (char* pwcsName_1 = pwcsName)
        {
            OpenStorage((PCWSTR)pwcsName_1, pstgPriority, grfMode, snbExclude_1, reserved, out ppstg);
        }
    }

    internal void CopyTo([Optional] ReadOnlySpan<Guid> rgiidExclude, in ushort* snbExclude, IStorage_unmanaged* pstgDest)
    {
        fixed (ushort** snbExclude_1 = &snbExclude)
        fixed (Guid* rgiidExclude_2 = &rgiidExclude.GetPinnableReference())
        {
            CopyTo(unchecked((uint)rgiidExclude.Length), rgiidExclude_2, snbExclude_1, pstgDest);
        }
    }

    [OverloadResolutionPriority(1)]
    internal void MoveElementTo(string pwcsName, IStorage_unmanaged* pstgDest, string pwcsNewName, uint grfFlags)
    {
        fixed (char* pwcsName_1 = pwcsName)
        fixed (char* pwcsNewName_1 = pwcsNewName)
        {
            MoveElementTo((PCWSTR)pwcsName_1, pstgDest, (PCWSTR)pwcsNewName_1, grfFlags);
        }
    }

    internal void EnumElements(out IEnumSTATSTG_unmanaged* ppenum)
    {
        EnumElements(0, null, 0, out ppenum);
    }

    [OverloadResolutionPriority(1)]
    internal void DestroyElement(string pwcsName)
    {
        fixed (char* pwcsName_1 = pwcsName)
        {
            DestroyElement((PCWSTR)pwcsName_1);
        }
    }

    [OverloadResolutionPriority(1)]
    internal void RenameElement(string pwcsOldName, string pwcsNewName)
    {
        fixed (char* pwcsOldName_1 = pwcsOldName)
        fixed (char* pwcsNewName_1 = pwcsNewName)
        {
            RenameElement((PCWSTR)pwcsOldName_1, (PCWSTR)pwcsNewName_1);
        }
    }

    [OverloadResolutionPriority(1)]
    internal void SetElementTimes(string pwcsName, in global::System.Runtime.InteropServices.ComTypes.FILETIME pctime, in global::System.Runtime.InteropServices.ComTypes.FILETIME patime, in global::System.Runtime.InteropServices.ComTypes.FILETIME pmtime)
    {
        fixed (global::System.Runtime.InteropServices.ComTypes.FILETIME* pmtime_1 = &pmtime)
        fixed (global::System.Runtime.InteropServices.ComTypes.FILETIME* patime_1 = &patime)
        fixed (global::System.Runtime.InteropServices.ComTypes.FILETIME* pctime_1 = &pctime)
        fixed (char* pwcsName_1 = pwcsName)
        {
            SetElementTimes((PCWSTR)pwcsName_1, pctime_1, patime_1, pmtime_1);
        }
    }

    [OverloadResolutionPriority(1)]
    internal void SetClass(in Guid clsid)
    {
        fixed (Guid* clsid_1 = &clsid)
        {
            SetClass(clsid_1);
        }
    }

    [OverloadResolutionPriority(1)]
    internal void Stat(out STATSTG pstatstg, uint grfStatFlag)
    {
        fixed (STATSTG* pstatstg_1 = &pstatstg)
        {
            Stat(pstatstg_1, grfStatFlag);
        }
    }

    internal static readonly Guid IID_Guid = new(0x0000000Bu, 0x0000, 0x0000, 0xc0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46);
}
