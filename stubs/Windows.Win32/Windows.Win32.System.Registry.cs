/*
 * Stands in for the CsWin32-generated interop of Windows.Win32.System.Registry: the HKEY handle
 * that the power scheme calls take as their root key (a default HKEY selects the default root).
 */
#pragma warning disable CS0649 // fields are written by native code
using System;

namespace Windows.Win32.System.Registry
{
    /// <summary>An open registry key; the default value means no key.</summary>
    internal readonly partial struct HKEY : IEquatable<HKEY>
    {
        internal readonly nint Value;

        internal HKEY(nint value) => Value = value;

        internal static HKEY Null => default;

        public static explicit operator HKEY(nint value) => new(value);

        public bool Equals(HKEY other) => Value == other.Value;

        public override bool Equals(object? obj) => obj is HKEY other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();
    }
}
