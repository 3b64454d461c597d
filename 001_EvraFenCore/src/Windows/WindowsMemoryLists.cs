using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using EvraFen.Core.Abstractions;
using Microsoft.Win32.SafeHandles;
using Windows.Wdk.System.SystemInformation;
using Windows.Win32;
using Windows.Win32.System.SystemInformation;
using Windows.Win32.Foundation;
using Windows.Win32.Security;

namespace EvraFen.Core.Windows;

/// <summary>
/// Free and standby memory from the memory-list counters, and the standby purge.
///
/// <see cref="FreeBytes"/> is zero + free pages. <see cref="Snapshot"/> adds
/// GlobalMemoryStatusEx's total and available physical memory and the standby pages summed over
/// all eight priorities.
///
/// <see cref="PurgeStandby"/> needs SeProfileSingleProcessPrivilege. A token may hold it without
/// having it enabled, so it is enabled in our own token first; a token that does not hold it at
/// all (a filtered admin token) fails with UnauthorizedAccessException.
/// </summary>
public sealed unsafe partial class WindowsMemoryLists : IMemoryLists
{
    // SYSTEM_INFORMATION_CLASS.SystemMemoryListInformation: queried for the counts, set for commands.
    internal const int SystemMemoryListInformation = 80;
    // SYSTEM_MEMORY_LIST_COMMAND.MemoryPurgeStandbyList
    internal const int MemoryPurgeStandbyList = 4;
    /// <summary>
    /// STATUS_PRIVILEGE_NOT_HELD, an NTSTATUS failure value; negative as an int like every NTSTATUS
    /// error.
    /// </summary>
    private const int StatusPrivilegeNotHeld = unchecked((int)0xC0000061);
    private const string ProfileSingleProcessPrivilege = "SeProfileSingleProcessPrivilege";

    [LibraryImport("ntdll.dll")]
    private static unsafe partial int NtSetSystemInformation(
        int systemInformationClass,
        void* systemInformation,
        uint systemInformationLength);

    /// <summary>
    /// Eight entries, one per standby priority 0 to 7; the layout must match the native structure
    /// for the query size to agree.
    /// </summary>
    [InlineArray(8)]
    internal struct PriorityCounts { private nuint _element; }

    /// <summary>
    /// Field order and widths must match the native layout exactly; sizeof of this struct is passed
    /// as the buffer length.
    /// </summary>
    internal struct MemoryListInformation
    {
        public nuint ZeroPageCount;
        public nuint FreePageCount;
        public nuint ModifiedPageCount;
        public nuint ModifiedNoWritePageCount;
        public nuint BadPageCount;
        public PriorityCounts PageCountByPriority;
        public PriorityCounts RepurposedPagesByPriority;
        public nuint ModifiedPageCountPageFile;
    }

    public ulong? FreeBytes()
    {
        MemoryListInformation info;
        uint returned;
        // A negative NTSTATUS is a failure; the counters are then unreliable, so null is returned
        // instead of zero.
        if (global::Windows.Wdk.PInvoke.NtQuerySystemInformation((SYSTEM_INFORMATION_CLASS)SystemMemoryListInformation, &info, (uint)sizeof(MemoryListInformation), &returned).Value < 0)
            return null;

        var pageSize = (ulong)Environment.SystemPageSize;
        // Zeroed and free pages are both immediately usable. With 4096-byte pages, 1000 + 3000
        // pages give 16,384,000 bytes.
        return ((ulong)info.ZeroPageCount + (ulong)info.FreePageCount) * pageSize;
    }

    public MemorySnapshot? Snapshot()
    {
        MemoryListInformation info;
        uint unused = 0;
        // The status is checked together with GlobalMemoryStatusEx below, so either failure yields
        // null.
        var q = global::Windows.Wdk.PInvoke.NtQuerySystemInformation((SYSTEM_INFORMATION_CLASS)SystemMemoryListInformation, &info, (uint)sizeof(MemoryListInformation), &unused);

        // GlobalMemoryStatusEx rejects the call unless dwLength holds the structure size.
        var ms = new MEMORYSTATUSEX { dwLength = (uint)sizeof(MEMORYSTATUSEX) };
        if (q.Value < 0 || !PInvoke.GlobalMemoryStatusEx(ref ms))
            return null;

        var pageSize = (ulong)Environment.SystemPageSize;
        ulong standby = 0;
        // Standby is the sum over all eight priorities, e.g. 100 pages at each priority give 800
        // pages.
        for (var i = 0; i < 8; i++) standby += info.PageCountByPriority[i];
        return new MemorySnapshot(
            ms.ullTotalPhys, ms.ullAvailPhys,
            ((ulong)info.ZeroPageCount + (ulong)info.FreePageCount) * pageSize,
            standby * pageSize);
    }

    public void PurgeStandby()
    {
        // Must run before the purge command; without an enabled privilege the call returns
        // STATUS_PRIVILEGE_NOT_HELD.
        EnablePrivilege(ProfileSingleProcessPrivilege);

        int cmd = MemoryPurgeStandbyList;
        // The command is passed as a single int holding the memory-list command code.
        int q = NtSetSystemInformation(SystemMemoryListInformation, &cmd, sizeof(int));
        if (q == StatusPrivilegeNotHeld)
            throw new UnauthorizedAccessException("SeProfileSingleProcessPrivilege is not held.");
        if (q < 0) throw new InvalidOperationException($"NtSetSystemInformation failed (0x{q:X8}).");
    }

    // Enables a privilege in our own token up front.
    //
    // NtSetSystemInformation honours the enabled set, not the held set, so a privilege the token
    // holds but does not list as enabled is switched on here. This changes the process's token
    // only. A privilege absent from the token entirely surfaces as UnauthorizedAccessException.
    private static void EnablePrivilege(string privilege)
    {
        using var process = PInvoke.GetCurrentProcess_SafeHandle();
        if (!PInvoke.OpenProcessToken(process,
                TOKEN_ACCESS_MASK.TOKEN_ADJUST_PRIVILEGES | TOKEN_ACCESS_MASK.TOKEN_QUERY, out SafeFileHandle token))
            throw new Win32Exception(Marshal.GetLastPInvokeError());

        using (token)
        {
            if (!PInvoke.LookupPrivilegeValue(null, privilege, out LUID luid))
                throw new Win32Exception(Marshal.GetLastPInvokeError());

            var tp = new TOKEN_PRIVILEGES { PrivilegeCount = 1 };
            tp.Privileges[0] = new LUID_AND_ATTRIBUTES { Luid = luid, Attributes = TOKEN_PRIVILEGES_ATTRIBUTES.SE_PRIVILEGE_ENABLED };

            // AdjustTokenPrivileges reports ERROR_NOT_ALL_ASSIGNED through the last error even on
            // success - the signature returns BOOL, so the failure is not the return value.
            // The handle is ref-counted while its raw value is in use.
            bool refOut = false;
            token.DangerousAddRef(ref refOut);
            try
            {
                if (!PInvoke.AdjustTokenPrivileges((HANDLE)token.DangerousGetHandle(), false, &tp, 0, null, null))
                    throw new Win32Exception(Marshal.GetLastPInvokeError());
            }
            finally
            {
                if (refOut) token.DangerousRelease();
            }

            // Read immediately after the call, before any other P/Invoke can overwrite the last
            // error.
            if (Marshal.GetLastPInvokeError() == (int)WIN32_ERROR.ERROR_NOT_ALL_ASSIGNED)
                throw new UnauthorizedAccessException(privilege + " is not held (not elevated).");
        }
    }
}
