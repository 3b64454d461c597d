/*
 * Stands in for the CsWin32-generated interop of Windows.Win32.System.Com.StructuredStorage: the
 * unmanaged PROPVARIANT and VERSIONEDSTREAM layouts, and the vtable calls of IStorage and
 * IEnumSTATSTG (slots in the order of objidl.h) that complete the partial declarations kept in the
 * core project, whose friendly overloads call these.
 */
#pragma warning disable CS0649 // fields are written by native code
using System;
using System.Runtime.CompilerServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace Windows.Win32.System.Com.StructuredStorage
{
    /// <summary>The same tagged union as PROPVARIANT, as it sits in native memory.</summary>
    internal struct PROPVARIANT_unmanaged
    {
        internal PROPVARIANT._Anonymous_e__Union Anonymous;
    }

    internal unsafe struct VERSIONEDSTREAM_unmanaged
    {
        internal Guid guidVersion;
        internal IStream_unmanaged* pStream;
    }

    internal unsafe partial struct IEnumSTATSTG_unmanaged
    {
        internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
            => ((delegate* unmanaged[Stdcall]<IEnumSTATSTG_unmanaged*, Guid*, void**, HRESULT>)lpVtbl[0])((IEnumSTATSTG_unmanaged*)Unsafe.AsPointer(ref this), riid, ppvObject);

        internal uint AddRef()
            => ((delegate* unmanaged[Stdcall]<IEnumSTATSTG_unmanaged*, uint>)lpVtbl[1])((IEnumSTATSTG_unmanaged*)Unsafe.AsPointer(ref this));

        internal uint Release()
            => ((delegate* unmanaged[Stdcall]<IEnumSTATSTG_unmanaged*, uint>)lpVtbl[2])((IEnumSTATSTG_unmanaged*)Unsafe.AsPointer(ref this));

        /// <summary>S_FALSE when fewer than celt elements were left.</summary>
        internal HRESULT Next(uint celt, STATSTG* rgelt, uint* pceltFetched)
            => ((delegate* unmanaged[Stdcall]<IEnumSTATSTG_unmanaged*, uint, STATSTG*, uint*, HRESULT>)lpVtbl[3])((IEnumSTATSTG_unmanaged*)Unsafe.AsPointer(ref this), celt, rgelt, pceltFetched);

        internal HRESULT Skip(uint celt)
            => ((delegate* unmanaged[Stdcall]<IEnumSTATSTG_unmanaged*, uint, HRESULT>)lpVtbl[4])((IEnumSTATSTG_unmanaged*)Unsafe.AsPointer(ref this), celt);

        internal void Reset()
            => ((delegate* unmanaged[Stdcall]<IEnumSTATSTG_unmanaged*, HRESULT>)lpVtbl[5])((IEnumSTATSTG_unmanaged*)Unsafe.AsPointer(ref this)).ThrowOnFailure();

        internal void Clone(out IEnumSTATSTG_unmanaged* ppenum)
        {
            fixed (IEnumSTATSTG_unmanaged** result = &ppenum)
            {
                ((delegate* unmanaged[Stdcall]<IEnumSTATSTG_unmanaged*, IEnumSTATSTG_unmanaged**, HRESULT>)lpVtbl[6])((IEnumSTATSTG_unmanaged*)Unsafe.AsPointer(ref this), result).ThrowOnFailure();
            }
        }

        static ref readonly Guid IComIID.Guid => ref IID_Guid;
    }

    internal unsafe partial struct IStorage_unmanaged
    {
        private IStorage_unmanaged* Self => (IStorage_unmanaged*)Unsafe.AsPointer(ref this);

        internal HRESULT QueryInterface(Guid* riid, void** ppvObject)
            => ((delegate* unmanaged[Stdcall]<IStorage_unmanaged*, Guid*, void**, HRESULT>)lpVtbl[0])(Self, riid, ppvObject);

        internal uint AddRef()
            => ((delegate* unmanaged[Stdcall]<IStorage_unmanaged*, uint>)lpVtbl[1])(Self);

        internal uint Release()
            => ((delegate* unmanaged[Stdcall]<IStorage_unmanaged*, uint>)lpVtbl[2])(Self);

        internal void CreateStream(PCWSTR pwcsName, STGM grfMode, uint reserved1, uint reserved2, out IStream_unmanaged* ppstm)
        {
            fixed (IStream_unmanaged** result = &ppstm)
            {
                ((delegate* unmanaged[Stdcall]<IStorage_unmanaged*, PCWSTR, STGM, uint, uint, IStream_unmanaged**, HRESULT>)lpVtbl[3])(Self, pwcsName, grfMode, reserved1, reserved2, result).ThrowOnFailure();
            }
        }

        internal void OpenStream(PCWSTR pwcsName, void* reserved1, STGM grfMode, uint reserved2, out IStream_unmanaged* ppstm)
        {
            fixed (IStream_unmanaged** result = &ppstm)
            {
                ((delegate* unmanaged[Stdcall]<IStorage_unmanaged*, PCWSTR, void*, STGM, uint, IStream_unmanaged**, HRESULT>)lpVtbl[4])(Self, pwcsName, reserved1, grfMode, reserved2, result).ThrowOnFailure();
            }
        }

        internal void CreateStorage(PCWSTR pwcsName, STGM grfMode, uint reserved1, uint reserved2, out IStorage_unmanaged* ppstg)
        {
            fixed (IStorage_unmanaged** result = &ppstg)
            {
                ((delegate* unmanaged[Stdcall]<IStorage_unmanaged*, PCWSTR, STGM, uint, uint, IStorage_unmanaged**, HRESULT>)lpVtbl[5])(Self, pwcsName, grfMode, reserved1, reserved2, result).ThrowOnFailure();
            }
        }

        internal void OpenStorage(PCWSTR pwcsName, IStorage_unmanaged* pstgPriority, STGM grfMode, ushort** snbExclude, uint reserved, out IStorage_unmanaged* ppstg)
        {
            fixed (IStorage_unmanaged** result = &ppstg)
            {
                ((delegate* unmanaged[Stdcall]<IStorage_unmanaged*, PCWSTR, IStorage_unmanaged*, STGM, ushort**, uint, IStorage_unmanaged**, HRESULT>)lpVtbl[6])(Self, pwcsName, pstgPriority, grfMode, snbExclude, reserved, result).ThrowOnFailure();
            }
        }

        internal void CopyTo(uint ciidExclude, Guid* rgiidExclude, ushort** snbExclude, IStorage_unmanaged* pstgDest)
            => ((delegate* unmanaged[Stdcall]<IStorage_unmanaged*, uint, Guid*, ushort**, IStorage_unmanaged*, HRESULT>)lpVtbl[7])(Self, ciidExclude, rgiidExclude, snbExclude, pstgDest).ThrowOnFailure();

        internal void MoveElementTo(PCWSTR pwcsName, IStorage_unmanaged* pstgDest, PCWSTR pwcsNewName, uint grfFlags)
            => ((delegate* unmanaged[Stdcall]<IStorage_unmanaged*, PCWSTR, IStorage_unmanaged*, PCWSTR, uint, HRESULT>)lpVtbl[8])(Self, pwcsName, pstgDest, pwcsNewName, grfFlags).ThrowOnFailure();

        internal void Commit(uint grfCommitFlags)
            => ((delegate* unmanaged[Stdcall]<IStorage_unmanaged*, uint, HRESULT>)lpVtbl[9])(Self, grfCommitFlags).ThrowOnFailure();

        internal void Revert()
            => ((delegate* unmanaged[Stdcall]<IStorage_unmanaged*, HRESULT>)lpVtbl[10])(Self).ThrowOnFailure();

        internal void EnumElements(uint reserved1, void* reserved2, uint reserved3, out IEnumSTATSTG_unmanaged* ppenum)
        {
            fixed (IEnumSTATSTG_unmanaged** result = &ppenum)
            {
                ((delegate* unmanaged[Stdcall]<IStorage_unmanaged*, uint, void*, uint, IEnumSTATSTG_unmanaged**, HRESULT>)lpVtbl[11])(Self, reserved1, reserved2, reserved3, result).ThrowOnFailure();
            }
        }

        internal void DestroyElement(PCWSTR pwcsName)
            => ((delegate* unmanaged[Stdcall]<IStorage_unmanaged*, PCWSTR, HRESULT>)lpVtbl[12])(Self, pwcsName).ThrowOnFailure();

        internal void RenameElement(PCWSTR pwcsOldName, PCWSTR pwcsNewName)
            => ((delegate* unmanaged[Stdcall]<IStorage_unmanaged*, PCWSTR, PCWSTR, HRESULT>)lpVtbl[13])(Self, pwcsOldName, pwcsNewName).ThrowOnFailure();

        internal void SetElementTimes(PCWSTR pwcsName, FILETIME* pctime, FILETIME* patime, FILETIME* pmtime)
            => ((delegate* unmanaged[Stdcall]<IStorage_unmanaged*, PCWSTR, FILETIME*, FILETIME*, FILETIME*, HRESULT>)lpVtbl[14])(Self, pwcsName, pctime, patime, pmtime).ThrowOnFailure();

        internal void SetClass(Guid* clsid)
            => ((delegate* unmanaged[Stdcall]<IStorage_unmanaged*, Guid*, HRESULT>)lpVtbl[15])(Self, clsid).ThrowOnFailure();

        internal void SetStateBits(uint grfStateBits, uint grfMask)
            => ((delegate* unmanaged[Stdcall]<IStorage_unmanaged*, uint, uint, HRESULT>)lpVtbl[16])(Self, grfStateBits, grfMask).ThrowOnFailure();

        internal void Stat(STATSTG* pstatstg, uint grfStatFlag)
            => ((delegate* unmanaged[Stdcall]<IStorage_unmanaged*, STATSTG*, uint, HRESULT>)lpVtbl[17])(Self, pstatstg, grfStatFlag).ThrowOnFailure();

        static ref readonly Guid IComIID.Guid => ref IID_Guid;
    }
}
