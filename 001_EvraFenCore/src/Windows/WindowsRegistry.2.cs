using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using Microsoft.Win32;

namespace EvraFen.Core.Windows;

public sealed class WindowsRegistry : IRegistry
{
    /// <summary>
    /// Opened read-only through Open, so probing never creates the key.
    /// </summary>
    public bool KeyExists(RegistryLocation key)
    {
        using RegistryKey? opened = Open(key, writable: false);
        return opened is not null;
    }

    public RegistryData? GetValue(RegistryLocation key, string name)
    {
        using RegistryKey? opened = Open(key, writable: false);

        // "Absent" is not the same as "set to nothing": ``verify`` must not report a value as correct
        // because it was never written.
        if (opened is null || !opened.GetValueNames().Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            return null;
        }

        RegistryValueKind kind = opened.GetValueKind(name);

        // DoNotExpandEnvironmentNames keeps ``%SystemRoot%\...`` as it was written, so a reported
        // finding quotes the value rather than a machine-specific expansion.
        object? raw = opened.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);

        // The registry hands DWORD and QWORD back as signed values; the casts keep the bits, e.g.
        // int -1 becomes 0xFFFFFFFF.
        return kind switch
        {
            RegistryValueKind.DWord => RegistryData.DWord((uint)(int)raw!),
            RegistryValueKind.QWord => RegistryData.QWord((ulong)(long)raw!),
            RegistryValueKind.String => RegistryData.String((string)raw!),
            RegistryValueKind.ExpandString => RegistryData.ExpandString((string)raw!),
            RegistryValueKind.MultiString => RegistryData.MultiString((string[])raw!),
            RegistryValueKind.Binary => RegistryData.Binary((byte[])raw!),

            // A kind Galroza never writes (REG_NONE, a link ...). It is still a present value, so report it
            // as raw bytes and let the comparison call it a mismatch instead of pretending it is absent.
            _ => RegistryData.Binary(raw as byte[] ?? []),
        };
    }

    public void SetValue(RegistryLocation key, string name, RegistryData data)
    {
        using RegistryKey @base = BaseKey(key.Root);

        // Keys are created on demand, so the first write is also the first creation.
        using RegistryKey target = @base.CreateSubKey(key.Path, writable: true)
            ?? throw new InvalidOperationException($"Cannot create or open {key}.");

        switch (data.Kind)
        {
            case RegistryKind.DWord:
                // unchecked is the reverse of the read: 0xFFFFFFFF is stored as int -1, so the
                // same bits land in the registry.
                target.SetValue(name, unchecked((int)data.AsDWord()), RegistryValueKind.DWord);
                break;
            case RegistryKind.QWord:
                target.SetValue(name, unchecked((long)data.AsQWord()), RegistryValueKind.QWord);
                break;
            case RegistryKind.String:
                target.SetValue(name, data.Text!, RegistryValueKind.String);
                break;
            case RegistryKind.ExpandString:
                target.SetValue(name, data.Text!, RegistryValueKind.ExpandString);
                break;
            case RegistryKind.MultiString:
                target.SetValue(name, data.AsMultiString(), RegistryValueKind.MultiString);
                break;
            case RegistryKind.Binary:
                target.SetValue(name, data.AsBinary(), RegistryValueKind.Binary);
                break;
            default:
                // The key was already created above, so an unknown kind throws after that and can
                // leave an empty key.
                throw new ArgumentOutOfRangeException(nameof(data), data.Kind, null);
        }
    }

    public void DeleteValue(RegistryLocation key, string name)
    {
        using RegistryKey? opened = Open(key, writable: true);

        // Absent is already the desired state. Throwing would make ``restore`` refuse to finish over a
        // value it was going to remove anyway.
        opened?.DeleteValue(name, throwOnMissingValue: false);
    }

    /// <summary>
    /// True means the key is gone afterwards, whether it was missing or deleted; false means it
    /// stayed because it still holds content.
    /// </summary>
    public bool DeleteKeyIfEmpty(RegistryLocation key)
    {
        using (RegistryKey? opened = Open(key, writable: false))
        {
            if (opened is null)
            {
                return true;
            }

            // Never descend: a key that still holds subkeys or values stays.
            if (opened.SubKeyCount > 0 || opened.ValueCount > 0)
            {
                return false;
            }
        }

        // The read-only handle is closed by this point, before the delete runs.
        RegistryKey @base = BaseKey(key.Root);
        try
        {
            // A key removed between the check and this call still counts as gone.
            @base.DeleteSubKey(key.Path, throwOnMissingSubKey: false);
            return true;
        }
        finally
        {
            @base.Dispose();
        }
    }

    /// <summary>
    /// The caller owns the returned subkey; it has its own handle, so disposing the base key here
    /// leaves it usable.
    /// </summary>
    private static RegistryKey? Open(RegistryLocation key, bool writable)
    {
        using RegistryKey @base = BaseKey(key.Root);

        // OpenSubKey rather than CreateSubKey: asking whether a key *exists* must not conjure it into
        // existence, or ``status`` would change the very thing it inspects.
        return @base.OpenSubKey(key.Path, writable);
    }

    /// <summary>
    /// Only System maps to HKEY_LOCAL_MACHINE; every other root is read relative to HKEY_USERS.
    /// </summary>
    private static RegistryKey BaseKey(RegistryHiveRoot root)
    {
        // A 32-bit process would be redirected under Wow6432Node without this, and values would land in
        // a place 64-bit components never read.
        return RegistryKey.OpenBaseKey(
            root == RegistryHiveRoot.System ? RegistryHive.LocalMachine : RegistryHive.Users,
            RegistryView.Registry64);
    }
}
