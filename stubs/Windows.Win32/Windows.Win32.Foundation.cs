/*
 * Stands in for the CsWin32-generated interop of Windows.Win32.Foundation: the handle, status,
 * boolean and string-pointer wrappers that the other interop types and the callers use, with the
 * native widths and values of the Win32 headers (BOOL is a 4-byte int, BOOLEAN a byte, HRESULT and
 * NTSTATUS signed 32-bit, WIN32_ERROR the unsigned system error code).
 */
#pragma warning disable CS0649 // fields are written by native code
using System;
using System.Runtime.InteropServices;

namespace Windows.Win32.Foundation
{
    /// <summary>The 4-byte Win32 BOOL: zero is false, any other value true.</summary>
    internal readonly partial struct BOOL : IEquatable<BOOL>
    {
        internal readonly int Value;

        internal BOOL(int value) => Value = value;

        internal BOOL(bool value) => Value = value ? 1 : 0;

        public static implicit operator bool(BOOL value) => value.Value != 0;

        public static implicit operator BOOL(bool value) => new(value);

        public static explicit operator BOOL(int value) => new(value);

        public static bool operator ==(BOOL left, BOOL right) => left.Value == right.Value;

        public static bool operator !=(BOOL left, BOOL right) => !(left == right);

        public bool Equals(BOOL other) => Value == other.Value;

        public override bool Equals(object? obj) => obj is BOOL other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();
    }

    /// <summary>The 1-byte BOOLEAN of the NT and power headers.</summary>
    internal readonly partial struct BOOLEAN : IEquatable<BOOLEAN>
    {
        internal readonly byte Value;

        internal BOOLEAN(byte value) => Value = value;

        public static implicit operator bool(BOOLEAN value) => value.Value != 0;

        public static implicit operator BOOLEAN(bool value) => new(value ? (byte)1 : (byte)0);

        public static explicit operator BOOLEAN(byte value) => new(value);

        public bool Equals(BOOLEAN other) => Value == other.Value;

        public override bool Equals(object? obj) => obj is BOOLEAN other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();
    }

    /// <summary>A COM status: negative values are failures.</summary>
    internal readonly partial struct HRESULT : IEquatable<HRESULT>
    {
        internal readonly int Value;

        internal HRESULT(int value) => Value = value;

        internal static readonly HRESULT S_OK = new(0);

        internal static readonly HRESULT S_FALSE = new(1);

        internal bool Succeeded => Value >= 0;

        internal bool Failed => Value < 0;

        public static implicit operator int(HRESULT value) => value.Value;

        public static explicit operator HRESULT(int value) => new(value);

        public static bool operator ==(HRESULT left, HRESULT right) => left.Value == right.Value;

        public static bool operator !=(HRESULT left, HRESULT right) => !(left == right);

        /// <summary>Throws the exception that matches a failure code; returns the code otherwise.</summary>
        internal HRESULT ThrowOnFailure()
        {
            Marshal.ThrowExceptionForHR(Value);
            return this;
        }

        public bool Equals(HRESULT other) => Value == other.Value;

        public override bool Equals(object? obj) => obj is HRESULT other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => $"0x{Value:X8}";
    }

    /// <summary>An NT status: negative values are errors, zero and positive values success.</summary>
    internal readonly partial struct NTSTATUS : IEquatable<NTSTATUS>
    {
        internal readonly int Value;

        internal NTSTATUS(int value) => Value = value;

        public static implicit operator int(NTSTATUS value) => value.Value;

        public static explicit operator NTSTATUS(int value) => new(value);

        public bool Equals(NTSTATUS other) => Value == other.Value;

        public override bool Equals(object? obj) => obj is NTSTATUS other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => $"0x{Value:X8}";
    }

    /// <summary>System error codes, as returned directly or through GetLastError.</summary>
    internal enum WIN32_ERROR : uint
    {
        NO_ERROR = 0,
        ERROR_SUCCESS = 0,
        ERROR_FILE_NOT_FOUND = 2,
        ERROR_ACCESS_DENIED = 5,
        ERROR_INVALID_PARAMETER = 87,
        ERROR_INSUFFICIENT_BUFFER = 122,
        ERROR_ALREADY_EXISTS = 183,
        ERROR_MORE_DATA = 234,
        ERROR_SERVICE_DOES_NOT_EXIST = 1060,
        ERROR_NOT_ALL_ASSIGNED = 1300,
        ERROR_WMI_INSTANCE_NOT_FOUND = 4201,
    }

    /// <summary>A kernel object handle.</summary>
    internal readonly partial struct HANDLE : IEquatable<HANDLE>
    {
        internal readonly nint Value;

        internal HANDLE(nint value) => Value = value;

        internal static HANDLE Null => default;

        internal bool IsNull => Value == 0;

        public static implicit operator nint(HANDLE value) => value.Value;

        public static explicit operator HANDLE(nint value) => new(value);

        public static bool operator ==(HANDLE left, HANDLE right) => left.Value == right.Value;

        public static bool operator !=(HANDLE left, HANDLE right) => !(left == right);

        public bool Equals(HANDLE other) => Value == other.Value;

        public override bool Equals(object? obj) => obj is HANDLE other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();
    }

    /// <summary>A window handle; Null means no owner window.</summary>
    internal readonly partial struct HWND : IEquatable<HWND>
    {
        internal readonly nint Value;

        internal HWND(nint value) => Value = value;

        internal static HWND Null => default;

        public static explicit operator HWND(nint value) => new(value);

        public bool Equals(HWND other) => Value == other.Value;

        public override bool Equals(object? obj) => obj is HWND other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();
    }

    /// <summary>A LocalAlloc block, released with LocalFree.</summary>
    internal readonly unsafe partial struct HLOCAL : IEquatable<HLOCAL>
    {
        internal readonly void* Value;

        internal HLOCAL(void* value) => Value = value;

        internal static HLOCAL Null => default;

        public static explicit operator HLOCAL(void* value) => new(value);

        public static explicit operator HLOCAL(nint value) => new((void*)value);

        public bool Equals(HLOCAL other) => Value == other.Value;

        public override bool Equals(object? obj) => obj is HLOCAL other && Equals(other);

        public override int GetHashCode() => ((nint)Value).GetHashCode();
    }

    /// <summary>A pointer to a NUL-terminated UTF-16 string the callee may write.</summary>
    internal readonly unsafe partial struct PWSTR : IEquatable<PWSTR>
    {
        internal readonly char* Value;

        internal PWSTR(char* value) => Value = value;

        public static implicit operator char*(PWSTR value) => value.Value;

        public static implicit operator PWSTR(char* value) => new(value);

        public static implicit operator PCWSTR(PWSTR value) => new(value.Value);

        /// <summary>Characters before the terminating NUL; zero for a null pointer.</summary>
        internal int Length => Value is null ? 0 : new ReadOnlySpan<char>(Value, int.MaxValue).IndexOf('\0');

        /// <summary>A copy of the text, or null for a null pointer.</summary>
        public override string? ToString() => Value is null ? null : new string(Value);

        internal Span<char> AsSpan() => Value is null ? default : new Span<char>(Value, Length);

        public bool Equals(PWSTR other) => Value == other.Value;

        public override bool Equals(object? obj) => obj is PWSTR other && Equals(other);

        public override int GetHashCode() => ((nint)Value).GetHashCode();
    }

    /// <summary>A pointer to a NUL-terminated UTF-16 string the callee only reads.</summary>
    internal readonly unsafe partial struct PCWSTR : IEquatable<PCWSTR>
    {
        internal readonly char* Value;

        internal PCWSTR(char* value) => Value = value;

        public static explicit operator char*(PCWSTR value) => value.Value;

        public static implicit operator PCWSTR(char* value) => new(value);

        internal int Length => Value is null ? 0 : new ReadOnlySpan<char>(Value, int.MaxValue).IndexOf('\0');

        public override string? ToString() => Value is null ? null : new string(Value);

        internal ReadOnlySpan<char> AsSpan() => Value is null ? default : new ReadOnlySpan<char>(Value, Length);

        public bool Equals(PCWSTR other) => Value == other.Value;

        public override bool Equals(object? obj) => obj is PCWSTR other && Equals(other);

        public override int GetHashCode() => ((nint)Value).GetHashCode();
    }

    /// <summary>A pointer to a NUL-terminated single-byte string.</summary>
    internal readonly unsafe partial struct PSTR : IEquatable<PSTR>
    {
        internal readonly byte* Value;

        internal PSTR(byte* value) => Value = value;

        public static implicit operator byte*(PSTR value) => value.Value;

        public static implicit operator PSTR(byte* value) => new(value);

        public override string? ToString() => Value is null ? null : Marshal.PtrToStringAnsi((nint)Value);

        public bool Equals(PSTR other) => Value == other.Value;

        public override bool Equals(object? obj) => obj is PSTR other && Equals(other);

        public override int GetHashCode() => ((nint)Value).GetHashCode();
    }

    /// <summary>A length-prefixed COM string; Value points at the first character.</summary>
    internal readonly unsafe partial struct BSTR : IEquatable<BSTR>
    {
        internal readonly char* Value;

        internal BSTR(char* value) => Value = value;

        /// <summary>The byte count stored before the text, halved.</summary>
        internal int Length => Value is null ? 0 : checked((int)(*(((uint*)Value) - 1) / 2));

        public override string? ToString() => Value is null ? null : new string(Value, 0, Length);

        public bool Equals(BSTR other) => Value == other.Value;

        public override bool Equals(object? obj) => obj is BSTR other && Equals(other);

        public override int GetHashCode() => ((nint)Value).GetHashCode();
    }

    /// <summary>The 2-byte COM boolean: -1 is true and 0 false.</summary>
    internal readonly partial struct VARIANT_BOOL : IEquatable<VARIANT_BOOL>
    {
        internal readonly short Value;

        internal VARIANT_BOOL(short value) => Value = value;

        internal static readonly VARIANT_BOOL VARIANT_TRUE = new(-1);

        internal static readonly VARIANT_BOOL VARIANT_FALSE = new(0);

        public static implicit operator bool(VARIANT_BOOL value) => value.Value != 0;

        public static implicit operator VARIANT_BOOL(bool value) => value ? VARIANT_TRUE : VARIANT_FALSE;

        public bool Equals(VARIANT_BOOL other) => Value == other.Value;

        public override bool Equals(object? obj) => obj is VARIANT_BOOL other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();
    }

    /// <summary>A single-byte character.</summary>
    internal readonly partial struct CHAR : IEquatable<CHAR>
    {
        internal readonly byte Value;

        internal CHAR(byte value) => Value = value;

        public bool Equals(CHAR other) => Value == other.Value;

        public override bool Equals(object? obj) => obj is CHAR other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();
    }

    /// <summary>The 16-byte OLE decimal: reserved word, scale and sign, then a 96-bit magnitude.</summary>
    internal struct DECIMAL
    {
        internal ushort wReserved;
        internal _Anonymous1_e__Union Anonymous1;
        internal uint Hi32;
        internal _Anonymous2_e__Union Anonymous2;

        [StructLayout(LayoutKind.Explicit)]
        internal struct _Anonymous1_e__Union
        {
            [FieldOffset(0)]
            internal _Anonymous_e__Struct Anonymous;
            [FieldOffset(0)]
            internal ushort signscale;

            internal struct _Anonymous_e__Struct
            {
                internal byte scale;
                internal byte sign;
            }
        }

        [StructLayout(LayoutKind.Explicit)]
        internal struct _Anonymous2_e__Union
        {
            [FieldOffset(0)]
            internal _Anonymous_e__Struct Anonymous;
            [FieldOffset(0)]
            internal ulong Lo64;

            internal struct _Anonymous_e__Struct
            {
                internal uint Lo32;
                internal uint Mid32;
            }
        }
    }

    /// <summary>A locally unique identifier, such as a privilege or adapter LUID.</summary>
    internal struct LUID
    {
        internal uint LowPart;
        internal int HighPart;
    }

    /// <summary>A date and time split into its calendar fields (16 bytes).</summary>
    internal struct SYSTEMTIME
    {
        internal ushort wYear;
        internal ushort wMonth;
        internal ushort wDayOfWeek;
        internal ushort wDay;
        internal ushort wHour;
        internal ushort wMinute;
        internal ushort wSecond;
        internal ushort wMilliseconds;
    }

    /// <summary>A device property: its property set and the id within it.</summary>
    internal struct DEVPROPKEY
    {
        internal Guid fmtid;
        internal uint pid;
    }

    /// <summary>A counted UTF-16 string; Length and MaximumLength are in bytes.</summary>
    internal struct UNICODE_STRING
    {
        internal ushort Length;
        internal ushort MaximumLength;
        internal PWSTR Buffer;
    }
}
