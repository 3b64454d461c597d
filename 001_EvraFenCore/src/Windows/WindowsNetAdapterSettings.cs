/*
 * Lists physical Ethernet and Wi-Fi adapters, reads and writes their advanced keyword values, and
 * restarts one adapter. SetupApi supplies each present network device's SPDRP_DRIVER string, and
 * ParseDriverInstance cuts it down to the four-digit instance id. That id names the adapter's
 * subkey under the network class key, and every public method takes it as its handle. OpenInstance
 * validates the id before it is used in a registry path. Restart maps the id back to a present
 * device.
 */
using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using Microsoft.Win32;

namespace EvraFen.Core.Windows;

/// <summary>
/// Network class keywords by adapter instance, and the adapter restart.
///
/// Keywords live under Ndi\params\* in the instance's own key. The declared default comes from
/// the Ndi\params\&lt;keyword&gt; key's own "default" value.
/// </summary>
public sealed class WindowsNetAdapterSettings : INetAdapterSettings
{
    /// <summary>
    /// The class guid roots the registry path and is also the only prefix ParseDriverInstance
    /// accepts.
    /// </summary>
    private const string NetClassGuid = "{4d36e972-e325-11ce-bfc1-08002be10318}";
    private const string NetClassKey = @"SYSTEM\CurrentControlSet\Control\Class\" + NetClassGuid;
    /// <summary>
    /// Bit tested in the Characteristics value; an adapter without it is not listed.
    /// </summary>
    private const int NcfPhysical = 4;
    /// <summary>
    /// The two *IfType values that are kept; any other type sets the kind to Other, and the adapter
    /// is then dropped.
    /// </summary>
    private const int IfTypeEthernet = 6;
    private const int IfTypeIeee80211 = 71;

    public IReadOnlyList<NetAdapterEntry> PhysicalAdapters()
    {
        var list = new List<NetAdapterEntry>();
        // A missing class key yields an empty list rather than an exception.
        using var classKey = OpenClassKey();
        if (classKey == null) return list;

        // Only instances with a present device are examined, so leftover class subkeys without a
        // device are skipped.
        foreach (var instance in PresentInstances())
        {
            using var key = classKey.OpenSubKey(instance);
            if (key?.GetValue("NetCfgInstanceId") is not string netCfgInstanceId) continue;
            // Characteristics must be a DWORD, which arrives boxed as int. For example, 0x84 has
            // bit 4 set and passes, while 0x1 is skipped.
            if (key.GetValue("Characteristics") is not int c || (c & NcfPhysical) == 0) continue;

            // The match is against a boxed int, so an *IfType stored as a string falls through to
            // Other.
            var kind = key.GetValue("*IfType") switch
            {
                IfTypeEthernet => NetAdapterKind.Ethernet,
                IfTypeIeee80211 => NetAdapterKind.Wifi,
                _ => NetAdapterKind.Other,
            };
            if (kind == NetAdapterKind.Other) continue;

            list.Add(new NetAdapterEntry(
                netCfgInstanceId,
                instance,
                kind,
                key.GetValue("DriverDesc") as string ?? instance));
        }
        return list;
    }

    public NetKeywordInfo? ReadKeyword(string classInstance, string keyword)
    {
        using var adapter = OpenInstance(classInstance, writable: false);
        using var param = adapter?.OpenSubKey(@"Ndi\params\" + keyword);
        // Both keys are opened null-safely and checked together; a using on a null key is
        // harmless.
        if (adapter == null || param == null) return null;

        // The "enum" subkey lists the keyword's legal values by name.
        using var opts = param.OpenSubKey("enum");
        // Null when the instance key holds no value for this keyword.
        string? value = adapter.GetValue(keyword)?.ToString();

        var values = new List<string>();
        // Empty names, meaning the key's unnamed value, are dropped. A missing enum key gives an
        // empty list.
        values.AddRange(opts?.GetValueNames().Where(v => v.Length > 0) ?? []);

        return new NetKeywordInfo(
            keyword,
            value,
            param.GetValue("default")?.ToString(),
            values);
    }

    public string? ReadValue(string classInstance, string keyword)
    {
        using var key = OpenInstance(classInstance, writable: false);
        return key?.GetValue(keyword)?.ToString();
    }

    public void WriteValue(string classInstance, string keyword, string? value)
    {
        // An unknown instance throws here; a malformed id has already thrown ArgumentException
        // inside OpenInstance.
        using var key = OpenInstance(classInstance, writable: true)
            ?? throw new InvalidOperationException($"Network adapter instance {classInstance} not found.");
        // Null deletes the value, and a value that is already absent is not an error.
        if (value == null)
        {
            key.DeleteValue(keyword, throwOnMissingValue: false);
            return;
        }
        // The value is always stored as REG_SZ, whatever kind the old value had.
        key.SetValue(keyword, value, RegistryValueKind.String);
    }

    public void Restart(string classInstance)
    {
        // Devices are re-enumerated on each call. Only the first device whose driver instance
        // matches, ignoring case, is restarted.
        using var set = SetupApi.PresentDevices(SetupApi.NetClass);
        foreach (var device in SetupApi.Devices(set))
        {
            if (!string.Equals(DriverInstance(set, device), classInstance, StringComparison.OrdinalIgnoreCase)) continue;
            SetupApi.RestartDevice(set, device);
            return;
        }
        throw new InvalidOperationException($"Network adapter instance {classInstance} is not present.");
    }

    private static List<string> PresentInstances()
    {
        using var set = SetupApi.PresentDevices(SetupApi.NetClass);
        // Devices whose driver string is missing or of another class parse to null, and OfType
        // drops them.
        return [.. SetupApi.Devices(set)
            .Select(d => DriverInstance(set, d))
            .OfType<string>()];
    }

    // SPDRP_DRIVER of a network device reads "{class guid}\NNNN",
    // e.g. {4d36e972-e325-11ce-bfc1-08002be10318}\0005. Only the instance part is returned, and
    // only for the network class.
    internal static string? ParseDriverInstance(string? driver)
    {
        // For "{4d36e972-e325-11ce-bfc1-08002be10318}\0005", bs is 38, the prefix equals the guid,
        // and "0005" is returned. A null driver gives -1, and a leading backslash gives 0; both
        // return null.
        int bs = driver?.IndexOf('\\', StringComparison.Ordinal) ?? -1;
        if (bs <= 0 || !string.Equals(driver![..bs], NetClassGuid, StringComparison.OrdinalIgnoreCase))
            return null;
        return driver[(bs + 1)..];
    }

    private static string? DriverInstance(SetupApi.DeviceInfoSet set, SetupApi.DevInfoData device)
        => ParseDriverInstance(SetupApi.StringProperty(set, device, global::Windows.Win32.Devices.DeviceAndDriverInstallation.SETUP_DI_REGISTRY_PROPERTY.SPDRP_DRIVER));

    private static RegistryKey? OpenClassKey()
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // The caller owns and disposes the returned subkey, while the base key is released here.
        return root.OpenSubKey(NetClassKey, writable: false);
    }

    // Instance ids are four digits; validate before it reaches a registry path.
    private static RegistryKey? OpenInstance(string classInstance, bool writable)
    {
        // For example, "0005" passes, but "5", "00a5" and "..\\1" throw before any registry
        // access.
        if (classInstance.Length != 4 || !classInstance.All(char.IsAsciiDigit))
            throw new ArgumentException($"Invalid network class instance '{classInstance}'.", nameof(classInstance));

        using var classKey = OpenClassKey();
        return classKey?.OpenSubKey(classInstance, writable);
    }
}
