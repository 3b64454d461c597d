/*
 * Stands in for the CsWin32-generated interop of Windows.Win32.Storage.FileSystem: CreateFile (used
 * here to open volumes and files for control queries) and its share, disposition, flag and access
 * values, as in fileapi.h and winnt.h.
 */
#pragma warning disable CS0649 // fields are written by native code
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Windows.Win32.Foundation;
using Windows.Win32.Security;
using Windows.Win32.Storage.FileSystem;

namespace Windows.Win32
{
    internal static partial class PInvoke
    {
        [DllImport("KERNEL32.dll", EntryPoint = "CreateFileW", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern unsafe SafeFileHandle CreateFile(PCWSTR lpFileName, uint dwDesiredAccess, FILE_SHARE_MODE dwShareMode, [Optional] SECURITY_ATTRIBUTES* lpSecurityAttributes, FILE_CREATION_DISPOSITION dwCreationDisposition, FILE_FLAGS_AND_ATTRIBUTES dwFlagsAndAttributes, HANDLE hTemplateFile);

        /// <summary>
        /// The returned handle is invalid when the open failed. A null template handle passes no
        /// template; a given one is kept alive for the call.
        /// </summary>
        internal static unsafe SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, FILE_SHARE_MODE dwShareMode, [Optional] SECURITY_ATTRIBUTES* lpSecurityAttributes, FILE_CREATION_DISPOSITION dwCreationDisposition, FILE_FLAGS_AND_ATTRIBUTES dwFlagsAndAttributes, SafeHandle? hTemplateFile)
        {
            bool added = false;
            try
            {
                HANDLE template = default;
                if (hTemplateFile is not null)
                {
                    hTemplateFile.DangerousAddRef(ref added);
                    template = (HANDLE)hTemplateFile.DangerousGetHandle();
                }
                fixed (char* fileName = lpFileName)
                {
                    return CreateFile((PCWSTR)fileName, dwDesiredAccess, dwShareMode, lpSecurityAttributes, dwCreationDisposition, dwFlagsAndAttributes, template);
                }
            }
            finally
            {
                if (added)
                {
                    hTemplateFile!.DangerousRelease();
                }
            }
        }
    }
}

namespace Windows.Win32.Storage.FileSystem
{
    [global::System.Flags]
    internal enum FILE_SHARE_MODE : uint
    {
        FILE_SHARE_NONE = 0,
        FILE_SHARE_READ = 0x00000001,
        FILE_SHARE_WRITE = 0x00000002,
        FILE_SHARE_DELETE = 0x00000004,
    }

    internal enum FILE_CREATION_DISPOSITION : uint
    {
        CREATE_NEW = 1,
        CREATE_ALWAYS = 2,
        OPEN_EXISTING = 3,
        OPEN_ALWAYS = 4,
        TRUNCATE_EXISTING = 5,
    }

    /// <summary>Attributes, flags and, with SECURITY_SQOS_PRESENT, the impersonation level.</summary>
    [global::System.Flags]
    internal enum FILE_FLAGS_AND_ATTRIBUTES : uint
    {
        SECURITY_ANONYMOUS = 0x00000000,
        FILE_ATTRIBUTE_READONLY = 0x00000001,
        FILE_ATTRIBUTE_HIDDEN = 0x00000002,
        FILE_ATTRIBUTE_SYSTEM = 0x00000004,
        FILE_ATTRIBUTE_DIRECTORY = 0x00000010,
        FILE_ATTRIBUTE_ARCHIVE = 0x00000020,
        FILE_ATTRIBUTE_NORMAL = 0x00000080,
        FILE_FLAG_BACKUP_SEMANTICS = 0x02000000,
        FILE_FLAG_SEQUENTIAL_SCAN = 0x08000000,
        FILE_FLAG_NO_BUFFERING = 0x20000000,
        FILE_FLAG_OVERLAPPED = 0x40000000,
        FILE_FLAG_WRITE_THROUGH = 0x80000000,
    }

    [global::System.Flags]
    internal enum FILE_ACCESS_FLAGS : uint
    {
        FILE_READ_DATA = 0x00000001,
        FILE_WRITE_DATA = 0x00000002,
        FILE_APPEND_DATA = 0x00000004,
        FILE_READ_EA = 0x00000008,
        FILE_WRITE_EA = 0x00000010,
        FILE_EXECUTE = 0x00000020,
        FILE_READ_ATTRIBUTES = 0x00000080,
        FILE_WRITE_ATTRIBUTES = 0x00000100,
        SYNCHRONIZE = 0x00100000,
        FILE_GENERIC_READ = 0x00120089,
    }
}
