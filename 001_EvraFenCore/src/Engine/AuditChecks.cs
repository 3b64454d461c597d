/*
 * The machine facts the audit reports beside the journal: each check reads the hardware snapshot
 * (or one port) and gives one finding with its code and level. A fact the snapshot did not
 * collect gives no finding, or NotMeasured, never Ok.
 */
using System.Globalization;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using EvraFen.Core.Primitives;

namespace EvraFen.Core.Engine;

/// <summary>A notice about the run itself (OS, rights, journal), with its detail.</summary>
public sealed record AuditNotice(AuditNoticeCode Code, string? Detail = null);

/// <summary>One machine fact.</summary>
/// <param name="Detail">The measured value, when the text needs one.</param>
/// <param name="RelatedTweak">The catalog tweak that addresses it, if any.</param>
/// <param name="GuidedUri">Where the user fixes it by hand, if anywhere.</param>
public sealed record AuditFinding(FindingCode Code, FindingLevel Level, string? Detail = null,
    string? RelatedTweak = null, string? GuidedUri = null);

/// <summary>The machine checks of <c>audit</c>. Read-only.</summary>
public static partial class AuditChecks
{
    /// <summary>A GPU driver older than this is reported as old.</summary>
    public static readonly TimeSpan DriverMaxAge = TimeSpan.FromDays(365);

    /// <summary>A restore point older than this is reported as old.</summary>
    public static readonly TimeSpan RestorePointMaxAge = TimeSpan.FromDays(30);

    /// <summary>Less free space than this share of the system drive is low.</summary>
    public const double LowFreeShare = 0.10;

    private static readonly Guid[] WindowsSchemes =
    [
        PowerSchemePrimitive.Balanced,
        new("8c5e7fda-e8bf-4a96-9a85-a6e23a8c635c"), // High performance
        new("a1841308-3541-4fab-bc81-f71556f20b4a"), // Power saver
        new("e9a42b02-d5df-448d-aa00-03f14749eb61"), // Ultimate performance
    ];

    public static IReadOnlyList<AuditFinding> Run(OsInfo os, HardwareSnapshot hardware, SystemServices services,
        DateTimeOffset now)
    {
        var findings = new List<AuditFinding>
        {
            os.IsWindows11
                ? new(FindingCode.WindowsVersionSupported, FindingLevel.Ok, os.BuildLabel)
                : new(FindingCode.Windows10EndOfSupport, FindingLevel.Warning, os.BuildLabel),
        };
        if (os.IsInsider)
            findings.Add(new(FindingCode.InsiderBuild, FindingLevel.Info));

        if (hardware.RebootPending is { } reboot)
            findings.Add(reboot ? new(FindingCode.RebootPending, FindingLevel.Warning) : new(FindingCode.NoRebootPending, FindingLevel.Ok));

        foreach (var display in hardware.Displays.Where(d => d.MaxHzAtResolution > 0))
            findings.Add(display.CurrentHz < display.MaxHzAtResolution
                ? new(FindingCode.DisplayBelowMaxRefresh, FindingLevel.Warning, $"{display.DeviceName} {display.CurrentHz}/{display.MaxHzAtResolution} Hz")
                : new(FindingCode.DisplayAtMaxRefresh, FindingLevel.Ok, $"{display.DeviceName} {display.CurrentHz} Hz"));

        if (hardware.Cpu is { } cpu)
            findings.Add(new(FindingCode.CpuClass, FindingLevel.Info, $"{cpu.Brand.Trim()} ({cpu.Class})"));

        if (ProfileBuilder.PrimaryGpu(hardware) is { } gpu)
        {
            if (gpu is { PcieCurrentLinkWidth: { } width, PcieMaxLinkWidth: { } max })
                findings.Add(width < max
                    ? new(FindingCode.GpuPcieWidthReduced, FindingLevel.Warning, $"x{width}/x{max}")
                    : new(FindingCode.GpuPcieWidthOk, FindingLevel.Ok, $"x{width}"));

            findings.Add((gpu.HwSchSupported, gpu.HwSchEnabled) switch
            {
                (_, true) => new(FindingCode.HagsActive, FindingLevel.Ok),
                (true, _) => new(FindingCode.HagsAvailableNotEnabled, FindingLevel.Warning),
                (false, _) when hardware.HwSchModeRegistry == 2 => new(FindingCode.HagsRequestedButUnsupported, FindingLevel.Warning),
                (false, _) => new(FindingCode.HagsUnsupported, FindingLevel.Info),
                _ => new(FindingCode.HagsUnsupported, FindingLevel.NotMeasured),
            });

            if (gpu.DriverDate is { } date)
                findings.Add(now - date > DriverMaxAge
                    ? new(FindingCode.GpuDriverOld, FindingLevel.Warning, gpu.DriverVersion)
                    : new(FindingCode.GpuDriverRecent, FindingLevel.Ok, gpu.DriverVersion));
        }

        if (hardware.Memory is { Modules.Count: > 0 } memory)
        {
            var speed = memory.Modules.Select(m => m.ConfiguredSpeedMts ?? m.SpeedMts).Min();
            if (speed is { } mts)
                findings.Add(new(FindingCode.RamSpeed, FindingLevel.Info, mts.ToString(CultureInfo.InvariantCulture)));
            findings.Add(memory.Modules.Count == 1
                ? new(FindingCode.RamSingleModule, FindingLevel.Warning)
                : new(FindingCode.RamMultipleModules, FindingLevel.Ok, memory.Modules.Count.ToString(CultureInfo.InvariantCulture)));
        }

        if (hardware.Storage is { } storage)
        {
            if (storage.TotalBytes > 0)
                findings.Add(storage.FreeBytes < storage.TotalBytes * LowFreeShare
                    ? new(FindingCode.StorageLowFree, FindingLevel.Warning, storage.SystemDrive)
                    : new(FindingCode.StorageFreeOk, FindingLevel.Ok, storage.SystemDrive));
            if (storage.SystemDiskMedia == DiskMediaKind.Hdd)
                findings.Add(new(FindingCode.SystemDiskHdd, FindingLevel.Warning, storage.SystemDrive));
            if (storage.TrimEnabled is { } trim)
                findings.Add(trim ? new(FindingCode.TrimEnabled, FindingLevel.Ok) : new(FindingCode.TrimDisabled, FindingLevel.Warning));
        }

        if (hardware.Security is { } security)
        {
            if (security.VbsRunning is { } vbs)
                findings.Add(vbs || security.HvciRunning == true
                    ? new(FindingCode.VbsHvciRunning, FindingLevel.Info)
                    : new(FindingCode.VbsHvciOff, FindingLevel.Ok));
            if (security.SecureBoot is { } secureBoot)
                findings.Add(secureBoot ? new(FindingCode.SecureBootOn, FindingLevel.Ok) : new(FindingCode.SecureBootOff, FindingLevel.Info));
            findings.Add(security.BitLockerSystemDrive switch
            {
                true => new(FindingCode.BitLockerOn, FindingLevel.Info),
                false => new(FindingCode.BitLockerOff, FindingLevel.Ok),
                null => new(FindingCode.BitLockerUnknown, FindingLevel.NotMeasured),
            });
            findings.Add(!security.RestorePointsReadable ? new(FindingCode.RestorePointsNeedAdmin, FindingLevel.NotMeasured)
                : security.LastRestorePoint is not { } last ? new(FindingCode.RestorePointNone, FindingLevel.Warning)
                : now - last > RestorePointMaxAge ? new(FindingCode.RestorePointOld, FindingLevel.Warning)
                : new(FindingCode.RestorePointRecent, FindingLevel.Ok));
        }

        if (PowerScheme(services) is { } scheme)
            findings.Add(!WindowsSchemes.Contains(scheme) ? new(FindingCode.PowerPlanThirdParty, FindingLevel.Info, scheme.ToString("D"))
                : scheme == PowerSchemePrimitive.Balanced && hardware.Platform.FormFactor == FormFactor.Desktop
                    ? new(FindingCode.PowerPlanBalancedOnDesktop, FindingLevel.Warning)
                    : new(FindingCode.PowerPlanOk, FindingLevel.Ok));

        findings.Add(hardware.AntiCheat.Count > 0
            ? new(FindingCode.AntiCheatDetected, FindingLevel.Info, string.Join(", ", hardware.AntiCheat))
            : new(FindingCode.NoAntiCheat, FindingLevel.Ok));
        findings.Add(hardware.RunningOverlays.Count > 0
            ? new(FindingCode.OverlaysRunning, FindingLevel.Warning, string.Join(", ", hardware.RunningOverlays))
            : new(FindingCode.NoOverlays, FindingLevel.Ok));
        var startup = hardware.StartupItems.Count(i => i.Enabled);
        if (startup > 0)
            findings.Add(new(FindingCode.StartupItems, FindingLevel.Info, startup.ToString(CultureInfo.InvariantCulture), StartupManager.TweakId));

        findings.Add(new(FindingCode.ThermalNotMeasured, FindingLevel.NotMeasured));
        findings.AddRange(hardware.Issues.Select(i => new AuditFinding(FindingCode.DetectionIssue, FindingLevel.NotMeasured,
            $"{i.Component}: {i.Message}")));
        return findings;
    }

    /// <summary>The active scheme, or null when it cannot be read.</summary>
    private static Guid? PowerScheme(SystemServices services)
    {
        try { return services.Power.GetActiveScheme(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
    }
}
