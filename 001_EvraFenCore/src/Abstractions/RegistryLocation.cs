/*
 * Immutable hive-and-path registry pointer that derives child locations and prints a short hive
 * prefix.
 */
using EvraFen.Core.Model;

namespace EvraFen.Core.Abstractions;

public sealed record RegistryLocation(RegistryHiveRoot Root, string Path)
{
    /// <summary>
    /// An empty Path takes the bare segment, so there is no leading backslash: "" with "Run" gives
    /// "Run".
    /// </summary>
    public RegistryLocation Child(string segment)
        => this with { Path = Path.Length == 0 ? segment : Path + "\\" + segment };

    public override string ToString()
        => (Root == RegistryHiveRoot.LocalMachine ? "HKLM" : "HKU") + "\\" + Path;
}
