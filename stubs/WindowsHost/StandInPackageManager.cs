// Stand-in for the Windows AppX package repository (PackageManager): the installed packages of
// each family and the provisioned families are kept in packages.json of the stand-in folder.
using EvraFen.Core.Abstractions;

namespace EvraFen.WindowsHost;

/// <summary>
/// Family names compare without case. Removing a package or a provisioning that is not there
/// fails as the deployment service does.
/// </summary>
public sealed class StandInPackageManager(StandInFolder folder) : IPackageManager
{
    private const string File = "packages.json";

    public IReadOnlyList<AppxPackageEntry> Installed(string familyName) =>
        Load().Installed.GetValueOrDefault(familyName) ?? [];

    public bool IsProvisioned(string familyName) => Load().Provisioned.Contains(familyName, StringComparer.OrdinalIgnoreCase);

    public void RemoveForAllUsers(string packageFullName)
    {
        var state = Load();
        var removed = 0;
        foreach (var family in state.Installed.Values)
        {
            removed += family.RemoveAll(p => string.Equals(p.FullName, packageFullName, StringComparison.OrdinalIgnoreCase));
        }

        if (removed == 0)
        {
            throw new InvalidOperationException($"{packageFullName}: package not found.");
        }

        folder.Write(File, state);
    }

    public void Deprovision(string familyName)
    {
        var state = Load();
        if (state.Provisioned.RemoveAll(f => string.Equals(f, familyName, StringComparison.OrdinalIgnoreCase)) == 0)
        {
            throw new InvalidOperationException($"{familyName}: not provisioned.");
        }

        folder.Write(File, state);
    }

    private PackageState Load()
    {
        var state = folder.Read<PackageState>(File) ?? new PackageState();
        state.Installed = new(state.Installed, StringComparer.OrdinalIgnoreCase);
        return state;
    }

    private sealed class PackageState
    {
        /// <summary>By family name.</summary>
        public Dictionary<string, List<AppxPackageEntry>> Installed { get; set; } = [];

        public List<string> Provisioned { get; set; } = [];
    }
}
