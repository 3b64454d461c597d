/*
 * Reads the Windows MachineGuid value and returns null rather than throwing when it is absent,
 * empty, not a string, or blocked by an I/O or access error.
 */
using Microsoft.Win32;

namespace EvraFen.Core.Windows;

/// <summary>Identifiant stable de cette installation Windows (PLAN.md §14 — identité de la machine).</summary>
public static class MachineIdentity
{
    /// <summary><c>HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid</c>, propre à l'installation ; null hors Windows ou en cas d'échec.</summary>
    public static string? Read()
    {
        try
        {
            // The 64-bit view is requested so a 32-bit process reads the same value as a 64-bit
            // one.
            using var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = lm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string is { Length: > 0 } guid ? guid : null;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }
}
