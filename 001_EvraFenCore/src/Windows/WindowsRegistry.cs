/*
 * Reads, writes and deletes registry values and empty keys under HKLM or HKU through the 64-bit
 * view. Every operation opens its hive with BaseKey and its subkey with Open or CreateSubKey, and
 * disposes them before returning. Values cross the boundary as RegistryData: GetValue maps each
 * RegistryValueKind to a RegistryData case and SetValue maps back, with DWord and QWord passing
 * through the signed types the .NET API uses. A missing key or value reads as null, false or
 * already gone instead of throwing.
 */
using Microsoft.Win32;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;

namespace EvraFen.Core.Windows;

/// <summary>64-bit hives, regardless of how the helper itself was compiled: the named Registry64 view makes a
/// 32-bit build on x64 still resolve to the 64-bit hives.</summary>
public sealed class WindowsRegistry : IRegistry
{
    public bool KeyExists(RegistryLocation key)
    {
        // Opens read-only and disposes at once; only the null test matters.
        using var subkey = Open(key, false);
        return subkey is not null;
    }

    public RegistryData? GetValue(RegistryLocation key, string name)
    {
        using var subkey = Open(key, false);
        // The case-insensitive name test returns null for a missing value, because GetValueKind
        // would throw on a name that is not there.
        if (subkey is null || !subkey.GetValueNames().Contains(name, StringComparer.OrdinalIgnoreCase))
            return null;
        var kind = subkey.GetValueKind(name);
        // DoNotExpandEnvironmentNames keeps %VAR% text as stored, so an ExpandString reads back
        // unexpanded.
        var value = subkey.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        // The API hands DWord back as int and QWord as long; the unchecked casts keep the bits, so
        // a stored DWord read as -1 becomes 4294967295.
        return kind switch
        {
            RegistryValueKind.DWord => RegistryData.DWord(unchecked((uint)(int)value!)),
            RegistryValueKind.QWord => RegistryData.QWord(unchecked((ulong)(long)value!)),
            RegistryValueKind.String => RegistryData.String((string)value!),
            RegistryValueKind.ExpandString => RegistryData.ExpandString((string)value!),
            RegistryValueKind.MultiString => RegistryData.MultiString((string[])value!),
            RegistryValueKind.Binary => RegistryData.Binary((byte[])value!),
            // Any other kind: its bytes if it has any, else none.
            _ => RegistryData.Binary(value as byte[] ?? []),
        };
    }

    public void SetValue(RegistryLocation key, string name, RegistryData data)
    {
        using var hive = BaseKey(key.Root);
        // CreateSubKey creates any missing part of the path and opens the key writable.
        using var subkey = hive.CreateSubKey(key.Path, true) ?? throw new InvalidOperationException($"Cannot create or open {key}.");
        switch (data.Kind)
        {
            case RegistryKind.DWord:
                // The reverse of GetValue: 4294967295 goes in as the int -1, which the API stores
                // as that DWord.
                subkey.SetValue(name, unchecked((int)data.AsDWord()), RegistryValueKind.DWord);
                break;
            case RegistryKind.QWord:
                subkey.SetValue(name, unchecked((long)data.AsQWord()), RegistryValueKind.QWord);
                break;
            case RegistryKind.String:
                // String and ExpandString take Text as non-null.
                subkey.SetValue(name, data.Text!, RegistryValueKind.String);
                break;
            case RegistryKind.ExpandString:
                subkey.SetValue(name, data.Text!, RegistryValueKind.ExpandString);
                break;
            case RegistryKind.MultiString:
                subkey.SetValue(name, data.AsMultiString(), RegistryValueKind.MultiString);
                break;
            case RegistryKind.Binary:
                subkey.SetValue(name, data.AsBinary(), RegistryValueKind.Binary);
                break;
            default:
                // Any kind without a case throws, but only after CreateSubKey may already have
                // created the key.
                throw new ArgumentOutOfRangeException(nameof(data), data.Kind, null);
        }
    }

    public void DeleteValue(RegistryLocation key, string name)
    {
        using var subkey = Open(key, true);
        // A missing key or a missing value leaves nothing to delete and is not an error.
        subkey?.DeleteValue(name, throwOnMissingValue: false);
    }

    /// <summary>
    /// True means the key is absent afterwards; false means it still holds subkeys or values and
    /// was left in place.
    /// </summary>
    public bool DeleteKeyIfEmpty(RegistryLocation key)
    {
        using (var probe = Open(key, false))
        {
            if (probe is null)
                return true; // already gone
            // Either a direct subkey or a value keeps the key.
            if (probe.SubKeyCount > 0 || probe.ValueCount > 0)
                return false;
        }
        using var parent = BaseKey(key.Root);
        // Does not throw if the key disappeared between the probe and this call.
        parent.DeleteSubKey(key.Path, throwOnMissingSubKey: false);
        return true; // only ever deleted once confirmed empty
    }

    private static RegistryKey? Open(RegistryLocation key, bool writable)
    {
        // Returns null when the path does not exist; the hive handle closes here while the
        // returned subkey keeps its own handle.
        using var hive = BaseKey(key.Root);
        return hive.OpenSubKey(key.Path, writable);
    }

    /// <summary>
    /// Any root other than LocalMachine maps to HKEY_USERS.
    /// </summary>
    private static RegistryKey BaseKey(RegistryHiveRoot root) =>
        RegistryKey.OpenBaseKey(
            root == RegistryHiveRoot.LocalMachine ? RegistryHive.LocalMachine : RegistryHive.Users,
            RegistryView.Registry64);
}
