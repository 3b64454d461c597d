using System.Security.AccessControl;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Engine;
using EvraFen.Core.Journaling;
using Microsoft.Win32;

namespace EvraFen.Core.Windows;

/// <summary>
/// <see cref="IWritePolicy"/> for pre-release builds: refuses all writes unless the target is a VM
/// <i>and</i> the GALROZA_TEST_VM.marker file is present. Outside a VM, only scopes that opt into
/// hardware tests may be authorized, through the GALROZA_HWTEST.json file.
/// </summary>
/// <remarks>
/// The environment inputs (BIOS, marker file, hardware-test file) are supplied as injected delegates.
/// </remarks>
public sealed class PreReleaseWritePolicy : IWritePolicy
{
    private readonly Func<(string? Manufacturer, string? Product)> _readBios;
    private readonly Func<bool> _markerExists;
    private readonly Func<HardwareTestFile> _readHardwareTestFile;

    /// <summary>Production wiring: real BIOS registry read, real marker file, real hardware-test file.</summary>
    public PreReleaseWritePolicy()
        : this(ReadBios, () => File.Exists(MarkerPath), () => ReadHardwareTestFile(HardwareTestPath))
    {
    }

    /// <summary>Injectable constructor, for testing without touching the real registry/filesystem.</summary>
    /// <remarks>
    /// <paramref name="readHardwareTestFile"/> defaults to a factory returning an absent file.
    /// </remarks>
    public PreReleaseWritePolicy(
        Func<(string? Manufacturer, string? Product)> readBios,
        Func<bool> markerExists,
        Func<HardwareTestFile>? readHardwareTestFile = null)
    {
        _readBios = readBios;
        _markerExists = markerExists;
        // With no reader, hardware-test scopes are always denied outside a VM, because the file
        // reports as absent.
        _readHardwareTestFile = readHardwareTestFile
            ?? (() => new HardwareTestFile(Exists: false, Secure: false, Json: null, Problem: null));
    }

    /// <summary>The marker file path this build expects. Fixed at the system drive root.</summary>
    public static string MarkerPath =>
        Path.Combine(SystemDriveRoot, "GALROZA_TEST_VM.marker");

    /// <summary>
    /// The HardwareTest authorization file this build expects. Same directory as
    /// <see cref="MarkerPath"/>.
    /// </summary>
    public static string HardwareTestPath =>
        Path.Combine(SystemDriveRoot, "GALROZA_HWTEST.json");

    /// <summary>
    /// This falls back to C:\ when the Windows folder has no root.
    /// </summary>
    private static string SystemDriveRoot =>
        Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\";

    public WriteDecision Evaluate(WriteScope scope)
    {
        var bios = _readBios();
        // Both BIOS strings must match exactly and case-sensitively. A null from a missing key
        // never matches.
        if (string.Equals(bios.Manufacturer, "Microsoft Corporation", StringComparison.Ordinal)
            && string.Equals(bios.Product, "Virtual Machine", StringComparison.Ordinal))
        {
            // Inside a VM the marker alone decides, and the scope's HardwareTest flag is ignored.
            if (!_markerExists())
                return WriteDecision.Deny(WriteDenialCode.TestMarkerMissing, MarkerPath);
            return WriteDecision.Allow;
        }

        // The BIOS values appear in the denial detail. A null value shows as empty text around the
        // slash.
        if (!scope.HardwareTest)
            return WriteDecision.Deny(WriteDenialCode.NotATestVirtualMachine, $"{bios.Manufacturer} / {bios.Product}");

        return HardwareTestAuthorization.Evaluate(scope, _readHardwareTestFile(), HardwareTestPath);
    }

    /// <summary>
    /// Production reader for the JSON authorization file. Returns an absent file when it does not
    /// exist, <c>Exists = true</c> with <see cref="HardwareTestFile.Problem"/> set when the ACL
    /// fails <see cref="SecureDataDirectory.CheckSecurity"/> or the file cannot be read, and
    /// <c>Json</c> otherwise.
    /// </summary>
    public static HardwareTestFile ReadHardwareTestFile(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
            return new HardwareTestFile(Exists: false, Secure: false, Json: null, Problem: null);

        try
        {
            // The ACL is checked before the content is read, so an unacceptable file never has its
            // JSON returned.
            var problem = SecureDataDirectory.CheckSecurity(info.GetAccessControl(), path);
            if (problem is not null)
                return new HardwareTestFile(Exists: true, Secure: false, Json: null, Problem: problem);

            return new HardwareTestFile(Exists: true, Secure: true, Json: File.ReadAllText(path), Problem: null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new HardwareTestFile(Exists: true, Secure: false, Json: null, Problem: ex.Message);
        }
    }

    private static (string? Manufacturer, string? Product) ReadBios()
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hklm.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
        return (key?.GetValue("SystemManufacturer") as string, key?.GetValue("SystemProductName") as string);
    }
}
