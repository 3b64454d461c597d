/*
 * BitLocker on the system drive through the Win32_EncryptableVolume class in
 * root\CIMV2\Security\MicrosoftVolumeEncryption: whether protection is on, whether a numerical
 * recovery password protector exists, and suspending protection for one reboot. A system without
 * the class has no BitLocker, so its drive is not protected; any other failure to ask (the class
 * answers only an elevated caller) leaves both parts unknown.
 */
using System.Management;
using System.Runtime.InteropServices;
using EvraFen.Core.Abstractions;

namespace EvraFen.Core.Windows;

public sealed class WindowsBitLocker : IBitLocker
{
    private const string Scope = @"\\.\root\CIMV2\Security\MicrosoftVolumeEncryption";
    /// <summary>KeyProtectorType of a numerical (48-digit) recovery password.</summary>
    private const uint NumericalPassword = 3;

    public BitLockerStatus SystemDrive()
    {
        try
        {
            using var volume = SystemVolume();
            // A drive the class does not list cannot be encrypted.
            if (volume is null)
                return new BitLockerStatus(false, null);

            // ProtectionStatus: 0 off, 1 on, 2 unknown (locked).
            using var status = volume.InvokeMethod("GetProtectionStatus", null, null);
            bool? on = status?["ReturnValue"] is 0u
                ? status["ProtectionStatus"] switch { 0u => false, 1u => true, _ => null }
                : null;

            using var input = volume.GetMethodParameters("GetKeyProtectors");
            input["KeyProtectorType"] = NumericalPassword;
            using var protectors = volume.InvokeMethod("GetKeyProtectors", input, null);
            // No protector of the type leaves the id list empty or absent.
            bool? recovery = protectors?["ReturnValue"] is 0u
                ? protectors["VolumeKeyProtectorID"] is string[] { Length: > 0 }
                : null;
            return new BitLockerStatus(on, recovery);
        }
        catch (ManagementException ex) when (ex.ErrorCode is ManagementStatus.InvalidNamespace or ManagementStatus.InvalidClass)
        {
            return new BitLockerStatus(false, null);
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            return new BitLockerStatus(null, null);
        }
    }

    /// <summary>
    /// DisableKeyProtectors with a count of one: the next boot skips the protectors, and the one
    /// after it uses them again.
    /// </summary>
    public void SuspendForOneReboot()
    {
        using var volume = SystemVolume()
            ?? throw new InvalidOperationException("The system drive is not a BitLocker volume.");
        using var input = volume.GetMethodParameters("DisableKeyProtectors");
        input["DisableCount"] = 1u;
        using var output = volume.InvokeMethod("DisableKeyProtectors", input, null);
        if (output?["ReturnValue"] is not 0u)
            throw new InvalidOperationException($"BitLocker protection could not be suspended ({output?["ReturnValue"]}).");
    }

    /// <summary>The volume of the Windows folder's drive, e.g. "C:"; null when the class does not list it.</summary>
    private static ManagementObject? SystemVolume()
    {
        string drive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows))?.TrimEnd('\\') ?? "C:";
        using var searcher = new ManagementObjectSearcher(Scope, $"SELECT * FROM Win32_EncryptableVolume WHERE DriveLetter = '{drive}'");
        ManagementObject? found = null;
        foreach (ManagementObject volume in searcher.Get())
        {
            // The first match is kept; any further one is released at once.
            if (found is null)
                found = volume;
            else
                volume.Dispose();
        }
        return found;
    }
}
