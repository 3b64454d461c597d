/*
 * Stands in for the CsWin32-generated interop (the Windows.Win32 root namespace): the helpers the
 * generated COM wrappers call, the IID contract of the unmanaged COM structs, and the fixed-length
 * character arrays that Win32 structs embed. The CsWin32 source generator is not served here, so
 * these are written by hand with exactly the members the code uses.
 */
#pragma warning disable CS0649 // fields are written by native code
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Windows.Win32
{
    /// <summary>
    /// The P/Invoke entry points. Each Win32 namespace file adds the functions that belong to it.
    /// </summary>
    internal static partial class PInvoke
    {
    }

    /// <summary>
    /// Unmanaged COM structs name their interface ID through this contract.
    /// </summary>
    internal interface IComIID
    {
        static abstract ref readonly Guid Guid { get; }
    }

    /// <summary>
    /// Bridges the generated wrappers and the built-in COM interop: the IID comes from the
    /// interface's own GuidAttribute, and an object returned through an IUnknown out parameter is
    /// already the runtime callable wrapper, so it is handed back as is for the cast to the
    /// interface (which queries for it).
    /// </summary>
    internal static class ComOrWinRTObjectMarshaller
    {
        internal static Guid GetIID<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicFields)] T>()
            where T : class => typeof(T).GUID;

        internal static object? ConvertToManaged(object? value) => value;
    }

    /// <summary>
    /// WCHAR[32], as embedded in DEVMODEW, DISPLAY_DEVICEW and FS_BPIO_*. Unicode, so that
    /// Marshal.SizeOf counts two bytes per character as the native struct does.
    /// </summary>
    [InlineArray(32)]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct __char_32
    {
        private char _0;

        internal readonly int Length => 32;

        /// <summary>The text up to the first NUL, or all 32 characters when there is none.</summary>
        public override readonly string ToString()
        {
            ReadOnlySpan<char> chars = this;
            int end = chars.IndexOf('\0');
            return new string(end < 0 ? chars : chars[..end]);
        }

        [UnscopedRef]
        internal readonly ReadOnlySpan<char> AsReadOnlySpan() => this;
    }

    /// <summary>WCHAR[128], as embedded in DISPLAY_DEVICEW and FS_BPIO_RESULTS.</summary>
    [InlineArray(128)]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct __char_128
    {
        private char _0;

        internal readonly int Length => 128;

        public override readonly string ToString()
        {
            ReadOnlySpan<char> chars = this;
            int end = chars.IndexOf('\0');
            return new string(end < 0 ? chars : chars[..end]);
        }

        [UnscopedRef]
        internal readonly ReadOnlySpan<char> AsReadOnlySpan() => this;
    }
}
