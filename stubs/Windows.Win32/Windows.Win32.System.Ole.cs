/*
 * Stands in for the CsWin32-generated interop of Windows.Win32.System.Ole: ARRAYDESC, the C-array
 * description a TYPEDESC points to, as in oaidl.h.
 */
#pragma warning disable CS0649 // fields are written by native code
using System.Runtime.CompilerServices;
using Windows.Win32.System.Com;

namespace Windows.Win32.System.Ole
{
    /// <summary>cDims bounds follow in rgbounds; this declaration holds one.</summary>
    internal struct ARRAYDESC
    {
        internal TYPEDESC tdescElem;
        internal ushort cDims;
        internal _rgbounds_e__FixedBuffer rgbounds;

        [InlineArray(1)]
        internal struct _rgbounds_e__FixedBuffer
        {
            private SAFEARRAYBOUND _0;
        }
    }
}
