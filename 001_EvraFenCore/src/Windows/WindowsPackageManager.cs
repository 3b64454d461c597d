/*
 * Wraps a single WinRT PackageManager to list a package family's installed packages, to check
 * provisioning, and to remove or deprovision packages. The two change operations block until their
 * async call completes. A failed DeploymentResult is then turned into an exception.
 */
using System.Globalization;
using EvraFen.Core.Abstractions;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Management.Deployment;

namespace EvraFen.Core.Windows;

/// <summary>
/// Appx package queries and removal through the WinRT Package Manager class
/// (Windows.Management.Deployment.PackageManager).
/// </summary>
public sealed class WindowsPackageManager : IPackageManager
{
    private readonly PackageManager _manager = new();

    public IReadOnlyList<AppxPackageEntry> Installed(string familyName)
    {
        var list = new List<AppxPackageEntry>();
        list.AddRange(_manager.FindPackages(familyName).Select(p =>
        {
            string v = string.Create(CultureInfo.InvariantCulture,
                $"{p.Id.Version.Major}.{p.Id.Version.Minor}.{p.Id.Version.Build}.{p.Id.Version.Revision}");
            return new AppxPackageEntry(p.Id.FullName, v, p.IsFramework,
                p.SignatureKind == PackageSignatureKind.System);
        }));
        return list;
    }

    public bool IsProvisioned(string familyName)
        => _manager.FindProvisionedPackages().Any(p =>
            string.Equals(p.Id.FamilyName, familyName, StringComparison.OrdinalIgnoreCase));

    public void RemoveForAllUsers(string packageFullName)
        => Check(_manager.RemovePackageAsync(packageFullName, RemovalOptions.RemoveForAllUsers)
            .AsTask().GetAwaiter().GetResult(), packageFullName);

    public void Deprovision(string familyName)
        => Check(_manager.DeprovisionPackageForAllUsersAsync(familyName)
            .AsTask().GetAwaiter().GetResult(), familyName);

    // Both calls report failure through the result, not by throwing. The error is null or
    // carries a zero HResult on success.
    private static void Check(DeploymentResult result, string package)
    {
        var error = result.ExtendedErrorCode;
        // A non-zero HResult becomes an InvalidOperationException carrying the error text and the
        // code in hex.
        if (error != null && error.HResult != 0)
            throw new InvalidOperationException($"{package}: {result.ErrorText} (0x{error.HResult:X8}).");
    }
}
