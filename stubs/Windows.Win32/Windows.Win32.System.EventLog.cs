/*
 * Stands in for the CsWin32-generated interop of Windows.Win32.System.EventLog: the wevtapi query
 * calls (EvtQuery, EvtNext, EvtRender, EvtClose), the EVT_HANDLE they pass and the
 * EvtCloseSafeHandle that owns a query, as in winevt.h.
 */
#pragma warning disable CS0649 // fields are written by native code
using System;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.EventLog;

namespace Windows.Win32
{
    internal static partial class PInvoke
    {
        [DllImport("wevtapi.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern EvtCloseSafeHandle EvtQuery(EVT_HANDLE Session, PCWSTR Path, PCWSTR Query, uint Flags);

        /// <summary>
        /// A null session queries the local computer. The result set is invalid when the query
        /// failed, with the reason in the last error.
        /// </summary>
        internal static unsafe EvtCloseSafeHandle EvtQuery(SafeHandle? Session, string? Path, string? Query, uint Flags)
        {
            bool added = false;
            try
            {
                EVT_HANDLE session = default;
                if (Session is not null)
                {
                    Session.DangerousAddRef(ref added);
                    session = new EVT_HANDLE(Session.DangerousGetHandle());
                }
                fixed (char* path = Path)
                fixed (char* query = Query)
                {
                    return EvtQuery(session, (PCWSTR)path, (PCWSTR)query, Flags);
                }
            }
            finally
            {
                if (added)
                {
                    Session!.DangerousRelease();
                }
            }
        }

        [DllImport("wevtapi.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern unsafe BOOL EvtNext(SafeHandle ResultSet, uint EventsSize, nint* Events, uint Timeout, uint Flags, uint* Returned);

        /// <summary>
        /// Fills up to EventsArray.Length event handles, each to be closed with EvtClose; FALSE
        /// with last error 259 (ERROR_NO_MORE_ITEMS) at the end of the results.
        /// </summary>
        internal static unsafe BOOL EvtNext(SafeHandle ResultSet, Span<nint> EventsArray, uint Timeout, uint Flags, ref uint Returned)
        {
            fixed (nint* events = EventsArray)
            fixed (uint* returned = &Returned)
            {
                return EvtNext(ResultSet, (uint)EventsArray.Length, events, Timeout, Flags, returned);
            }
        }

        [DllImport("wevtapi.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern unsafe BOOL EvtRender(EVT_HANDLE Context, SafeHandle Fragment, uint Flags, uint BufferSize, void* Buffer, uint* BufferUsed, uint* PropertyCount);

        /// <summary>
        /// BufferUsed is in bytes; with a buffer too small the call fails (last error 122) and
        /// BufferUsed holds the size needed.
        /// </summary>
        internal static unsafe BOOL EvtRender(SafeHandle? Context, SafeHandle Fragment, uint Flags, Span<byte> Buffer, out uint BufferUsed, out uint PropertyCount)
        {
            bool added = false;
            try
            {
                EVT_HANDLE context = default;
                if (Context is not null)
                {
                    Context.DangerousAddRef(ref added);
                    context = new EVT_HANDLE(Context.DangerousGetHandle());
                }
                fixed (byte* buffer = Buffer)
                fixed (uint* used = &BufferUsed)
                fixed (uint* count = &PropertyCount)
                {
                    return EvtRender(context, Fragment, Flags, (uint)Buffer.Length, buffer, used, count);
                }
            }
            finally
            {
                if (added)
                {
                    Context!.DangerousRelease();
                }
            }
        }

        [DllImport("wevtapi.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern BOOL EvtClose(EVT_HANDLE Object);
    }

    /// <summary>Owns an event log handle and closes it with EvtClose.</summary>
    internal class EvtCloseSafeHandle : SafeHandle
    {
        public EvtCloseSafeHandle()
            : base(0, true)
        {
        }

        public EvtCloseSafeHandle(nint preexistingHandle, bool ownsHandle = true)
            : base(0, ownsHandle)
        {
            SetHandle(preexistingHandle);
        }

        public override bool IsInvalid => handle == 0;

        protected override bool ReleaseHandle() => PInvoke.EvtClose(new EVT_HANDLE(handle));
    }
}

namespace Windows.Win32.System.EventLog
{
    /// <summary>An event log session, query, event or render context handle.</summary>
    internal readonly partial struct EVT_HANDLE
    {
        internal readonly nint Value;

        internal EVT_HANDLE(nint value) => Value = value;

        internal static EVT_HANDLE Null => default;
    }
}
