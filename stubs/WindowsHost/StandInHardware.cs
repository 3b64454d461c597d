// Stand-in for the Windows hardware detection (WMI, SetupAPI, DXCore, the registry's device keys):
// the machine's hardware snapshot is kept in hardware.json of the stand-in folder.
using EvraFen.Core.Model;

namespace EvraFen.WindowsHost;

/// <summary>
/// Returns the stored snapshot. Nothing stored reads as nothing collected: an unknown platform,
/// no sections and empty lists.
/// </summary>
public static class StandInHardware
{
    private const string File = "hardware.json";

    public static HardwareSnapshot Detect(StandInFolder folder) =>
        folder.Read<HardwareSnapshot>(File) ?? new HardwareSnapshot { Platform = new PlatformInfo() };
}
