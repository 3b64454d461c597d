/*
 * Stands in for the CsWin32-generated interop of Windows.Win32.Security.Cryptography: HCERTSTORE,
 * the certificate store handle that the certificate and trust structs of the bench project's
 * partial interop files carry, as in wincrypt.h.
 */
#pragma warning disable CS0649 // fields are written by native code
using System;

namespace Windows.Win32.Security.Cryptography
{
    internal readonly unsafe partial struct HCERTSTORE : IEquatable<HCERTSTORE>
    {
        internal readonly void* Value;

        internal HCERTSTORE(void* value) => Value = value;

        internal static HCERTSTORE Null => default;

        public bool Equals(HCERTSTORE other) => Value == other.Value;

        public override bool Equals(object? obj) => obj is HCERTSTORE other && Equals(other);

        public override int GetHashCode() => ((nint)Value).GetHashCode();
    }
}
