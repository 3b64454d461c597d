using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using Microsoft.Win32;

namespace EvraFen.Core.Windows;

public sealed partial class WindowsRegistry : IRegistry
{
    /// <summary>
    /// Only LocalMachine maps to HKEY_LOCAL_MACHINE; every other root is read relative to HKEY_USERS.
    /// </summary>
    private static RegistryKey BaseKey(RegistryHiveRoot root)
    {
        // A 32-bit process would be redirected under Wow6432Node without this, and values would land in
        // a place 64-bit components never read.
        return RegistryKey.OpenBaseKey(
            root == RegistryHiveRoot.LocalMachine ? RegistryHive.LocalMachine : RegistryHive.Users,
            RegistryView.Registry64);
    }
}
