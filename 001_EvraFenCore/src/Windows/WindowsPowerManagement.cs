/*
 * Reads and switches the active power scheme, copies, names and deletes schemes, and reads and
 * writes a setting's AC or DC value index, all through powrprof with a default root key. Each
 * call's status goes through Check, which turns any nonzero WIN32_ERROR into a Win32Exception
 * naming the API. Names travel as UTF-16 byte buffers through ReadFriendlyName and
 * WriteFriendlyName, and SchemeExists counts a scheme as present only when its name can be read.
 * DuplicateScheme copies the new GUID out of the allocated block before freeing it, then names the
 * copy and deletes it again if naming fails.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Registry;

namespace EvraFen.Core.Windows;

/// <summary>Power schemes through powrprof. Every scheme GUID the API hands back is an <see cref="HLOCAL"/>
/// that is copied out and then freed.</summary>
public sealed class WindowsPowerManagement : IPowerManagement
{
    public unsafe Guid GetActiveScheme()
    {
        Guid* pointer = null;
        // If the call fails, Check throws before the try is entered, so LocalFree never runs on a
        // pointer the API did not set.
        Check(PInvoke.PowerGetActiveScheme((HKEY)default, &pointer), nameof(PInvoke.PowerGetActiveScheme));
        try
        {
            // The dereference copies the GUID into the return value before the finally frees the
            // native block.
            return *pointer;
        }
        finally
        {
            PInvoke.LocalFree((HLOCAL)pointer);
        }
    }

    public unsafe void SetActiveScheme(Guid scheme)
    {
        Check(PInvoke.PowerSetActiveScheme((HKEY)default, &scheme), nameof(PInvoke.PowerSetActiveScheme));
    }

    /// <summary>
    /// Any read error or empty name counts as absent, so this is false whenever ReadFriendlyName
    /// returns null.
    /// </summary>
    public bool SchemeExists(Guid scheme) => ReadFriendlyName(scheme) is not null;

    public string? GetSchemeName(Guid scheme) => ReadFriendlyName(scheme);

    /// <summary>
    /// Returns the new scheme's GUID with the given name; when naming fails, the copy is deleted
    /// and the naming exception propagates.
    /// </summary>
    public unsafe Guid DuplicateScheme(Guid source, string name)
    {
        Guid* pointer = null;
        Check(PInvoke.PowerDuplicateScheme((HKEY)default, &source, &pointer), nameof(PInvoke.PowerDuplicateScheme));
        Guid created;
        try
        {
            created = *pointer;
        }
        finally
        {
            PInvoke.LocalFree((HLOCAL)pointer);
        }
        try
        {
            WriteFriendlyName(created, name);
        }
        catch
        {
            // The delete's own status is ignored so that the naming exception, not a cleanup
            // result, reaches the caller.
            PInvoke.PowerDeleteScheme((HKEY)default, &created); // a scheme without a name is worse than none
            throw;
        }
        return created;
    }

    public unsafe void DeleteScheme(Guid scheme)
    {
        Check(PInvoke.PowerDeleteScheme((HKEY)default, &scheme), nameof(PInvoke.PowerDeleteScheme));
    }

    public unsafe uint? ReadValue(Guid scheme, Guid subgroup, Guid setting, PowerSide side)
    {
        uint value;
        // The side picks the AC or DC reader; both results are cast to WIN32_ERROR so the same
        // tests serve either.
        var error = side == PowerSide.AC
            ? (WIN32_ERROR)PInvoke.PowerReadACValueIndex((HKEY)default, &scheme, &subgroup, &setting, &value)
            : (WIN32_ERROR)PInvoke.PowerReadDCValueIndex((HKEY)default, &scheme, &subgroup, &setting, &value);
        // Some settings are absent on some hardware; callers capture only what is there.
        if (error is WIN32_ERROR.ERROR_FILE_NOT_FOUND or WIN32_ERROR.ERROR_INVALID_PARAMETER)
            return null;
        // Reached only for codes other than the two absent ones; on success value holds the index
        // that was read.
        Check(error, side == PowerSide.AC ? nameof(PInvoke.PowerReadACValueIndex) : nameof(PInvoke.PowerReadDCValueIndex));
        return value;
    }

    public unsafe void WriteValue(Guid scheme, Guid subgroup, Guid setting, PowerSide side, uint value)
    {
        Check(side == PowerSide.AC
            ? (WIN32_ERROR)PInvoke.PowerWriteACValueIndex((HKEY)default, &scheme, &subgroup, &setting, value)
            : (WIN32_ERROR)PInvoke.PowerWriteDCValueIndex((HKEY)default, &scheme, &subgroup, &setting, value),
            side == PowerSide.AC ? nameof(PInvoke.PowerWriteACValueIndex) : nameof(PInvoke.PowerWriteDCValueIndex));
    }

    private static unsafe string? ReadFriendlyName(Guid scheme)
    {
        uint size = 0;
        // The first call passes no buffer and only fills size with the byte count the name needs;
        // any error or a zero size means no readable name.
        var error = (uint)PInvoke.PowerReadFriendlyName((HKEY)default, &scheme, null, null, null, &size);
        if (error != 0 || size == 0)
            return null;
        // The size is in bytes, and the second call writes the UTF-16 name into this pinned
        // buffer.
        var buffer = new byte[size];
        fixed (byte* pointer = buffer)
            error = (uint)PInvoke.PowerReadFriendlyName((HKEY)default, &scheme, null, null, pointer, &size);
        if (error != 0)
            return null;
        // Decodes the whole buffer and drops trailing nulls: a 12-byte buffer holding "Ultra" plus
        // one null char gives "Ultra".
        return System.Text.Encoding.Unicode.GetString(buffer).TrimEnd('\0');
    }

    private static unsafe void WriteFriendlyName(Guid scheme, string name)
    {
        // Appending the terminator makes it part of the byte count: "Max" becomes 8 bytes, and
        // that length goes to the API.
        var bytes = System.Text.Encoding.Unicode.GetBytes(name + "\0");
        fixed (byte* pointer = bytes)
            Check(PInvoke.PowerWriteFriendlyName((HKEY)default, &scheme, null, null, pointer, (uint)bytes.Length),
                nameof(PInvoke.PowerWriteFriendlyName));
    }

    private static void Check(WIN32_ERROR error, string api)
    {
        // The message carries the API name and the numeric code, for example "PowerSetActiveScheme
        // failed (5)."
        if (error != WIN32_ERROR.ERROR_SUCCESS)
            throw new Win32Exception((int)error, $"{api} failed ({(int)error}).");
    }

    /// <summary>
    /// Lets calls that return a plain uint share the same check by reading the number as a
    /// WIN32_ERROR.
    /// </summary>
    private static void Check(uint error, string api) => Check((WIN32_ERROR)error, api);
}
