using EvraFen.Core.Abstractions;
using EvraFen.Core.Cleaning;
using Microsoft.Win32;

namespace EvraFen.Core.Windows;

/// <summary>
/// Resolves the engine's root tokens to paths on this machine. Every source is fallible: a machine
/// without Steam or without the profile is a result, not a failure, and the profile simply does
/// not clean what is not there.
/// </summary>
public static class WindowsCleanerPaths
{
    private const string ProfileList = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";

    /// <summary>
    /// The resolved roots of the interactive user.
    /// </summary>
    /// <param name="user">the interactively logged-on account.</param>
    public static CleanerPaths Resolve(IUserContext user)
    {
        // A null SID, when no interactive user is known, sends every root below to the running
        // process's own folders.
        string? sid = user.InteractiveUserSid;
        string? profile = sid is null ? null : ProfilePath(sid);

        string localAppData = profile is null
            ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            : Path.Combine(profile, "AppData", "Local");
        string roaming = profile is null
            ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
            : Path.Combine(profile, "AppData", "Roaming");
        // The registry TEMP is read only with a known profile, since its %USERPROFILE% is replaced
        // by that profile path.
        string? temp = profile is null ? null : UserTemp(sid!, profile);

        // The temp root is trimmed of trailing backslashes, so "C:\Users\x\Temp\" and the form
        // without the slash compare alike.
        return new CleanerPaths(
            (temp ?? (profile is null ? Path.GetTempPath() : Path.Combine(localAppData, "Temp"))).TrimEnd('\\'),
            localAppData,
            roaming,
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            SteamFolder(sid));
    }

    private static string? ProfilePath(string sid)
    {
        using RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey? key = hive.OpenSubKey($@"{ProfileList}\{sid}");
        // A profile entry whose folder is gone counts as no profile, so the other roots fall back
        // to this process's folders.
        return key?.GetValue("ProfileImagePath") is string path && path.Length > 0 && Directory.Exists(path)
            ? path
            : null;
    }

    private static string? UserTemp(string sid, string profile)
    {
        using RegistryKey users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
        using RegistryKey? environment = users.OpenSubKey($@"{sid}\Environment");
        // Read unexpanded: expanding here would use this process's environment, not the
        // interactive user's.
        if (environment?.GetValue("TEMP", null, RegistryValueOptions.DoNotExpandEnvironmentNames)
            is not string temp || temp.Length == 0)
        {
            return null;
        }
        // Only %USERPROFILE% is substituted; any other variable left is rejected below, as is a
        // relative result, and the caller then falls back to AppData\Local\Temp.
        string expanded = temp.Replace("%USERPROFILE%", profile, StringComparison.OrdinalIgnoreCase);
        return expanded.Contains('%', StringComparison.Ordinal) || !Path.IsPathFullyQualified(expanded)
            ? null
            : expanded;
    }

    private static string? SteamFolder(string? sid)
    {
        if (sid is not null)
        {
            using RegistryKey users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
            using RegistryKey? steam = users.OpenSubKey($@"{sid}\Software\Valve\Steam");
            if (steam?.GetValue("SteamPath") is string path && Directory.Exists(path))
            {
                // Steam stores the path with forward slashes; it is normalised to backslashes and
                // a full path.
                return Path.GetFullPath(path.Replace('/', '\\'));
            }
        }
        // Without a usable registry answer, the machine-wide default install folder.
        string fallback = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam");
        return Directory.Exists(fallback) ? fallback : null;
    }
}
