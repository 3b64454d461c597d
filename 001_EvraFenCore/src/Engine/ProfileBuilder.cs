/*
 * Turns an OS record and a hardware snapshot into the profile that catalog conditions test. A fact
 * stays null where the snapshot holds nothing to decide it, so an empty adapter or library list
 * reads as unknown rather than false. GPU facts come from the primary GPU, found through the
 * primary display's adapter hardware ID.
 */
using EvraFen.Core.Model;

namespace EvraFen.Core.Engine;

/// <summary>
/// Construit le <see cref="SystemProfile"/> évalué par les conditions du catalogue,
/// à partir du snapshot matériel.
///</summary>
public static class ProfileBuilder
{
    public static SystemProfile Build(OsInfo os, HardwareSnapshot hardware)
    {
        // Software adapters are filtered once here and reused for the vendor set and the primary
        // GPU.
        var physicalGpus = hardware.Gpus.Where(g => !g.IsSoftware).ToList();
        var primary = PrimaryGpu(hardware, physicalGpus);

        var adapters = hardware.NetAdapters;

        // RamGb rounds to the nearest GiB: 17,045,651,456 bytes is 15.875 GiB and gives 16;
        // ThirdPartyAntivirus is true as soon as one listed product name lacks "Defender".
        return new SystemProfile
        {
            Os = os,
            CpuClass = hardware.Cpu?.Class,
            FormFactor = hardware.Platform.FormFactor,
            GpuVendors = physicalGpus.Count == 0
                ? null
                : physicalGpus.Where(g => !g.IsSoftware).Select(g => g.Vendor).OfType<GpuVendor>().ToHashSet(),
            HasWifi = adapters.Count == 0 ? null : adapters.Any(a => a.Kind == NetAdapterKind.Wifi),
            HasEthernet = adapters.Count == 0 ? null : adapters.Any(a => a.Kind == NetAdapterKind.Ethernet),
            RamGb = hardware.Memory is { } memory
                ? (int)Math.Round(memory.TotalBytes / (double)(1024L * 1024 * 1024))
                : null,
            DomainJoined = hardware.Platform.DomainJoined,
            XboxGames = hardware.GameLibraries.Count == 0
                ? null
                : hardware.GameLibraries.Any(l => l.Launcher.Contains("Xbox", StringComparison.OrdinalIgnoreCase)),
            ThirdPartyAntivirus = hardware.Security?.AntivirusProducts is { Count: > 0 } avs
                ? avs.Any(p => !p.Contains("Defender", StringComparison.OrdinalIgnoreCase))
                : null,
            ModernStandby = hardware.Platform.ModernStandby,
            GpuHwSchSupported = primary?.HwSchSupported,
            GpuHwSchEnabledByDefault = primary?.HwSchEnabledByDefault,
            NicKeywords = adapters.Count == 0
                ? null
                : adapters.SelectMany(a => a.Keywords.Keys).ToHashSet(StringComparer.OrdinalIgnoreCase),
            Hardware = hardware
        };
    }


    /// <summary>
    /// The GPU driving the primary display: without it a laptop's other GPU would be tuned in its place.
    /// </summary>
    public static GpuInfo? PrimaryGpu(
        HardwareSnapshot hardware,
        IReadOnlyList<GpuInfo>? physicalGpus = null)
    {
        // Build passes its filtered list; other callers get the same filter applied here.
        physicalGpus ??= [.. hardware.Gpus.Where(g => !g.IsSoftware)];

        var screen = hardware.Displays.FirstOrDefault(d => d.Primary);
        // Example: a GPU with VendorId 0x1A2B and DeviceId 0x0C3D matches an ID containing
        // "VEN_1A2B" and "DEV_0C3D", in any letter case.
        if (screen?.AdapterHardwareId is { } hardwareId)
        {
            var byHardwareId = physicalGpus.FirstOrDefault(g => GpuMatches(g, hardwareId));
            if (byHardwareId is not null)
            {
                return byHardwareId;
            }
        }

        // With no match, a GPU explicitly marked as not integrated is preferred; one whose
        // IsIntegrated is unknown is chosen only as the first of the list, and no physical GPU
        // gives null.
        return physicalGpus.FirstOrDefault(g => g.IsIntegrated == false)
            ?? physicalGpus.FirstOrDefault();
    }

    /// <summary>
    /// An adapter's hardware ID carries the vendor and device IDs of the GPU behind it.
    /// </summary>
    public static bool GpuMatches(GpuInfo gpu, string hardwareId) =>
        hardwareId.Contains($"VEN_{gpu.VendorId:X4}", StringComparison.OrdinalIgnoreCase)
        && hardwareId.Contains($"DEV_{gpu.DeviceId:X4}", StringComparison.OrdinalIgnoreCase);
}
