// Stand-in for reading the Windows version (HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion and
// the boot's start options): the same values, read from the stand-in registry.
using System.Globalization;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;

namespace EvraFen.WindowsHost;

/// <summary>
/// Reads what OsInfoReader reads on Windows, from the stand-in registry. A value never written
/// reads as absent: build and revision 0, empty version and edition.
/// </summary>
public static class StandInOsInfo
{
    private static readonly RegistryLocation CurrentVersion = new(RegistryHiveRoot.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
    private static readonly RegistryLocation Control = new(RegistryHiveRoot.LocalMachine, @"SYSTEM\CurrentControlSet\Control");

    public static OsInfo Read(IRegistry registry)
    {
        var build = int.TryParse(registry.GetValue(CurrentVersion, "CurrentBuild")?.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var b) ? b : 0;
        var ubr = registry.GetValue(CurrentVersion, "UBR") is { Kind: RegistryKind.DWord } u ? (int)u.AsDWord() : 0;
        var displayVersion = registry.GetValue(CurrentVersion, "DisplayVersion")?.Text ?? string.Empty;
        var editionId = registry.GetValue(CurrentVersion, "EditionID")?.Text ?? string.Empty;
        var startOptions = registry.GetValue(Control, "SystemStartOptions")?.Text ?? string.Empty;
        return new OsInfo(build, ubr, displayVersion, editionId, startOptions.Contains("TESTSIGNING", StringComparison.OrdinalIgnoreCase));
    }
}
