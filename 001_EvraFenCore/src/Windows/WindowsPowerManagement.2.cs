/*
 * Wraps the Win32 power-scheme API: it reads and sets the active scheme, copies, names and deletes
 * schemes, and reads or writes one setting's AC or DC value index. Failing statuses go through
 * Check, which throws a Win32Exception naming the failing function. ReadValue instead turns two
 * not-found statuses into null, and ReadFriendlyName turns any failure into null. Scheme GUIDs
 * that the API allocates are copied out and then freed with LocalFree. Friendly names are UTF-16
 * with a trailing NUL and are read with a size probe before the real read.
 */
using System.ComponentModel;
using System.Text;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using Windows.Win32;
using Windows.Win32.Foundation;

namespace EvraFen.Core.Windows;

public sealed class WindowsPowerManagement : IPowerManagement
{
    public Guid GetActiveScheme()
    {
        unsafe
        {
            // The try starts only after Check succeeds, so a failed call never reaches LocalFree
            // with the null pointer.
            Guid* scheme = null;
            Check(PInvoke.PowerGetActiveScheme(default, &scheme), nameof(PInvoke.PowerGetActiveScheme));
            try { return *scheme; }
            finally { PInvoke.LocalFree((HLOCAL)(void*)scheme); }
        }
    }

    public void SetActiveScheme(Guid scheme)
    {
        unsafe { Check(PInvoke.PowerSetActiveScheme(default, &scheme), nameof(PInvoke.PowerSetActiveScheme)); }
    }

    /// <summary>
    /// Existence is inferred from the friendly-name read, which gives null when the size probe
    /// fails or reports zero bytes.
    /// </summary>
    public bool SchemeExists(Guid scheme) => ReadFriendlyName(scheme) is not null;

    public string? GetSchemeName(Guid scheme) => ReadFriendlyName(scheme);

    public Guid DuplicateScheme(Guid source, string name)
    {
        Guid copy;
        unsafe
        {
            Guid* scheme = null;
            Check(PInvoke.PowerDuplicateScheme(default, &source, &scheme), nameof(PInvoke.PowerDuplicateScheme));
            try { copy = *scheme; }
            finally { PInvoke.LocalFree((HLOCAL)(void*)scheme); }
        }

        // Naming happens only after the GUID is copied and the native buffer freed. If naming
        // throws, the copy is deleted, the delete's own status is ignored, and the original
        // exception is rethrown.
        try { WriteFriendlyName(copy, name); }
        catch
        {
            // An unnamed copy would leave a scheme the user cannot tell apart.
            unsafe { PInvoke.PowerDeleteScheme(default, &copy); }
            throw;
        }

        return copy;
    }

    public void DeleteScheme(Guid scheme)
    {
        unsafe { Check(PInvoke.PowerDeleteScheme(default, &scheme), nameof(PInvoke.PowerDeleteScheme)); }
    }

    public uint? ReadValue(Guid scheme, Guid subgroup, Guid setting, PowerSide side)
    {
        uint value;
        unsafe
        {
            // The AC and DC readers return different status types, so the AC result goes through
            // uint before both are cast to WIN32_ERROR.
            WIN32_ERROR error = (WIN32_ERROR)(side == PowerSide.Ac
                ? (uint)PInvoke.PowerReadACValueIndex(default, &scheme, &subgroup, &setting, &value)
                : PInvoke.PowerReadDCValueIndex(default, &scheme, &subgroup, &setting, &value));

            // An undeclared setting is not an error to hide: it has no default to return, so the caller
            // must be told rather than handed a fabricated one.
            if (error == WIN32_ERROR.ERROR_FILE_NOT_FOUND || error == WIN32_ERROR.ERROR_INVALID_PARAMETER)
            {
                return null;
            }

            // Any other non-zero status throws, naming whichever of the two readers was used.
            Check(error, side == PowerSide.Ac ? nameof(PInvoke.PowerReadACValueIndex) : nameof(PInvoke.PowerReadDCValueIndex));
        }

        return value;
    }

    public void WriteValue(Guid scheme, Guid subgroup, Guid setting, PowerSide side, uint value)
    {
        unsafe
        {
            // Unlike ReadValue, no status maps to a quiet result here: every failure throws.
            Check(
                (WIN32_ERROR)(side == PowerSide.Ac
                    ? (uint)PInvoke.PowerWriteACValueIndex(default, &scheme, &subgroup, &setting, value)
                    : PInvoke.PowerWriteDCValueIndex(default, &scheme, &subgroup, &setting, value)),
                side == PowerSide.Ac ? nameof(PInvoke.PowerWriteACValueIndex) : nameof(PInvoke.PowerWriteDCValueIndex));
        }
    }

    private static unsafe string? ReadFriendlyName(Guid scheme)
    {
        uint size = 0;
        // The first call passes a null buffer only to learn the size in bytes, and a failure or a
        // zero size both read as no scheme.
        if (PInvoke.PowerReadFriendlyName(default, &scheme, null, null, null, &size) != WIN32_ERROR.NO_ERROR || size == 0)
        {
            return null;
        }

        Span<byte> buffer = new byte[size];
        fixed (byte* pointer = buffer)
        {
            // The second call fills the buffer, e.g. a name of 5 characters occupies 12 bytes, 10
            // for the text and 2 for the NUL.
            if (PInvoke.PowerReadFriendlyName(default, &scheme, null, null, pointer, &size) != WIN32_ERROR.NO_ERROR)
            {
                return null;
            }
        }

        // The size counts the terminating NUL, which is not part of the name.
        return Encoding.Unicode.GetString(buffer).TrimEnd('\0');
    }

    private static unsafe void WriteFriendlyName(Guid scheme, string name)
    {
        // The NUL is encoded with the name so the written size includes it, e.g. "Galroza" becomes 8
        // bytes: 3 characters plus the terminator, 2 bytes each.
        byte[] bytes = Encoding.Unicode.GetBytes(name + '\0');
        fixed (byte* pointer = bytes)
        {
            Check(
                PInvoke.PowerWriteFriendlyName(default, &scheme, null, null, pointer, (uint)bytes.Length),
                nameof(PInvoke.PowerWriteFriendlyName));
        }
    }

    private static void Check(WIN32_ERROR error, string api)
    {
        if (error != WIN32_ERROR.NO_ERROR)
        {
            // The message carries the function name and the decimal code, e.g. status 5 from
            // PowerSetActiveScheme becomes "PowerSetActiveScheme failed (5).".
            throw new Win32Exception((int)error, $"{api} failed ({(int)error}).");
        }
    }

    /// <summary>
    /// Overload for wrappers whose status comes back as a raw uint rather than WIN32_ERROR.
    /// </summary>
    private static void Check(uint error, string api) => Check((WIN32_ERROR)error, api);
}
