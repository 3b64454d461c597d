/*
 * The facts catalog conditions are evaluated against: the Windows version (OsInfo) and the
 * hardware-derived answers ProfileBuilder computes. For every hardware fact null means unknown,
 * which the condition evaluator refuses rather than passes.
 */
namespace EvraFen.Core.Model;

/// <summary>The Windows version the commands gate on.</summary>
/// <param name="Build">CurrentBuild, e.g. 22631.</param>
/// <param name="Ubr">The update build revision.</param>
/// <param name="DisplayVersion">e.g. "23H2".</param>
/// <param name="Edition">The EditionID, e.g. "Professional".</param>
/// <param name="IsInsider">A flight-signed (Insider) boot.</param>
public sealed record OsInfo(int Build, int Ubr, string DisplayVersion, string Edition, bool IsInsider)
{
    /// <summary>Windows 11 starts at build 22000.</summary>
    public bool IsWindows11 => Build >= 22000;

    public OsFamily Family => IsWindows11 ? OsFamily.Win11 : OsFamily.Win10;

    /// <summary>Build and revision, e.g. "22631.4460".</summary>
    public string BuildLabel => $"{Build}.{Ubr}";
}

/// <summary>What <see cref="Engine.ConditionEvaluator"/> sees of the machine.</summary>
public sealed record SystemProfile
{
    public required OsInfo Os { get; init; }
    public CpuClass? CpuClass { get; init; }
    public FormFactor? FormFactor { get; init; }
    public IReadOnlySet<GpuVendor>? GpuVendors { get; init; }
    public bool? HasWifi { get; init; }
    public bool? HasEthernet { get; init; }
    public int? RamGb { get; init; }
    public bool? DomainJoined { get; init; }
    public bool? XboxGames { get; init; }
    public bool? ThirdPartyAntivirus { get; init; }
    public bool? ModernStandby { get; init; }
    public bool? GpuHwSchSupported { get; init; }
    public bool? GpuHwSchEnabledByDefault { get; init; }
    public IReadOnlySet<string>? NicKeywords { get; init; }

    /// <summary>The snapshot the facts came from; null when none was taken.</summary>
    public HardwareSnapshot? Hardware { get; init; }
}
