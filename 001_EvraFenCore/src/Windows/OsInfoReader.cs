/*
 * Builds an OsInfo snapshot from the 64-bit HKLM registry view: Windows build, update revision,
 * display version, edition and whether test signing is on, with missing values falling back to
 * defaults.
 */
using EvraFen.Core.Model;
using Microsoft.Win32;

namespace EvraFen.Core.Windows;

/// <summary>
/// Reads the fields the commands gate on from HKLM.
/// </summary>
public static class OsInfoReader
{
    public static OsInfo Read()
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var nt = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");

        // CurrentBuild is stored as a string; NumberStyles.None rejects signs or spaces, and any
        // parse failure falls back to the running process's OS build.
        int build = int.TryParse(nt?.GetValue("CurrentBuild") as string,
                                 System.Globalization.NumberStyles.None,
                                 System.Globalization.CultureInfo.InvariantCulture, out var b)
            ? b
            : Environment.OSVersion.Version.Build;

        var ubr = nt?.GetValue("UBR") is int u ? u : 0;
        var displayVersion = nt?.GetValue("DisplayVersion") as string ?? string.Empty;
        var editionId = nt?.GetValue("EditionID") as string ?? string.Empty;

        using var control = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Control");
        var startOptions = control?.GetValue("SystemStartOptions") as string ?? string.Empty;
        // This is a case-insensitive substring match, so " NOEXECUTE=OPTIN  TESTSIGNING" gives
        // true.
        var isTest = startOptions.Contains("TESTSIGNING", StringComparison.OrdinalIgnoreCase);

        return new OsInfo(build, ubr, displayVersion, editionId, isTest);
    }
}
