/*
 * Stands in for the CsWin32-generated interop of Windows.Win32.Security: privilege lookup and
 * adjustment on an access token, the token access rights and privilege attributes, and
 * SECURITY_ATTRIBUTES, as in securitybaseapi.h and winnt.h.
 */
#pragma warning disable CS0649 // fields are written by native code
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Security;

namespace Windows.Win32
{
    internal static partial class PInvoke
    {
        [DllImport("ADVAPI32.dll", EntryPoint = "LookupPrivilegeValueW", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern unsafe BOOL LookupPrivilegeValue(PCWSTR lpSystemName, PCWSTR lpName, LUID* lpLuid);

        /// <summary>A null system name looks the privilege up on the local machine.</summary>
        internal static unsafe BOOL LookupPrivilegeValue(string? lpSystemName, string lpName, out LUID lpLuid)
        {
            fixed (LUID* luid = &lpLuid)
            fixed (char* systemName = lpSystemName)
            fixed (char* name = lpName)
            {
                return LookupPrivilegeValue((PCWSTR)systemName, (PCWSTR)name, luid);
            }
        }

        /// <summary>
        /// Success does not mean every privilege was assigned: the last error is then 1300
        /// (ERROR_NOT_ALL_ASSIGNED) when the token does not hold one of them.
        /// </summary>
        [DllImport("ADVAPI32.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe BOOL AdjustTokenPrivileges(HANDLE TokenHandle, BOOL DisableAllPrivileges, [Optional] TOKEN_PRIVILEGES* NewState, uint BufferLength, [Optional] TOKEN_PRIVILEGES* PreviousState, [Optional] uint* ReturnLength);
    }
}

namespace Windows.Win32.Security
{
    [global::System.Flags]
    internal enum TOKEN_ACCESS_MASK : uint
    {
        TOKEN_ASSIGN_PRIMARY = 0x00000001,
        TOKEN_DUPLICATE = 0x00000002,
        TOKEN_IMPERSONATE = 0x00000004,
        TOKEN_QUERY = 0x00000008,
        TOKEN_QUERY_SOURCE = 0x00000010,
        TOKEN_ADJUST_PRIVILEGES = 0x00000020,
        TOKEN_ADJUST_GROUPS = 0x00000040,
        TOKEN_ADJUST_DEFAULT = 0x00000080,
        TOKEN_ADJUST_SESSIONID = 0x00000100,
    }

    [global::System.Flags]
    internal enum TOKEN_PRIVILEGES_ATTRIBUTES : uint
    {
        SE_PRIVILEGE_ENABLED_BY_DEFAULT = 0x00000001,
        SE_PRIVILEGE_ENABLED = 0x00000002,
        SE_PRIVILEGE_REMOVED = 0x00000004,
        SE_PRIVILEGE_USED_FOR_ACCESS = 0x80000000,
    }

    internal struct LUID_AND_ATTRIBUTES
    {
        internal LUID Luid;
        internal TOKEN_PRIVILEGES_ATTRIBUTES Attributes;
    }

    /// <summary>PrivilegeCount entries follow; this declaration holds one.</summary>
    internal struct TOKEN_PRIVILEGES
    {
        internal uint PrivilegeCount;
        internal _Privileges_e__FixedBuffer Privileges;

        [InlineArray(1)]
        internal struct _Privileges_e__FixedBuffer
        {
            private LUID_AND_ATTRIBUTES _0;
        }
    }

    internal unsafe struct SECURITY_ATTRIBUTES
    {
        internal uint nLength;
        internal void* lpSecurityDescriptor;
        internal BOOL bInheritHandle;
    }
}
