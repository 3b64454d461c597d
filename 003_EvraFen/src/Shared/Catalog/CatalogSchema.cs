/*
 * The names the catalog schema accepts. Enum-valued properties take the member names of the model
 * enums that TweakCatalog parses them into.
 */
using EvraFen.Core.Model;

namespace EvraFen.Shared.Catalog;

internal static class CatalogSchema
{
    public static readonly string[] RootProperties = ["tweaks"];

    public static readonly string[] TweakProperties =
    [
        "id", "name", "category", "severity", "debloatLevel", "tier", "evidence", "impact", "status", "what", "why",
        "tradeoff", "activation", "autoProfile", "exclusiveGroup", "order", "notes", "benchMeasure", "sources",
        "conditions", "autoProfileConditions", "parameters", "guided", "actions"
    ];

    public static readonly string[] ConditionProperties =
    [
        "minBuild", "maxBuild", "os", "formFactor", "cpuClass", "gpuVendor", "hasWifi", "hasEthernet", "domainJoined",
        "modernStandby", "insider", "thirdPartyAntivirus", "xboxGames", "hybridGpu", "recallInstalled", "minRamGb",
        "nicKeyword", "gpuCaps", "requiresTweak", "conflictsWith"
    ];

    public static readonly string[] GpuCapsProperties = ["hwSchSupported", "hwSchEnabledByDefault"];

    public static readonly string[] ActionKinds =
    [
        "RegistryValue", "RegistryListToken", "SystemParameters", "SystemParametersFlags", "DisplayRefreshMax",
        "NetAdapterProperty", "DnsServers", "StartupItems", "SearchExclusions", "ServiceStartup", "PowerScheme",
        "PowerSetting", "ScheduledTask", "IfeoPerfOptions", "GpuPreference", "MemoryCompression", "DeviceInterrupt",
        "QosDscp", "Bcd", "AppxPackage", "AgentLogonTask"
    ];

    public static readonly string[] Categories = Enum.GetNames<TweakCategory>();
    public static readonly string[] Severities = Enum.GetNames<DetoxSeverity>();
    public static readonly string[] DebloatLevels = Enum.GetNames<DebloatLevel>();
    public static readonly string[] Tiers = Enum.GetNames<Tier>();
    public static readonly string[] Evidences = Enum.GetNames<Evidence>();
    public static readonly string[] Impacts = Enum.GetNames<Impact>();
    public static readonly string[] Statuses = Enum.GetNames<VerificationStatus>();
    public static readonly string[] Activations = Enum.GetNames<Activation>();
    public static readonly string[] BenchMeasures = Enum.GetNames<BenchMeasure>();
    public static readonly string[] OsValues = Enum.GetNames<OsFamily>();
    public static readonly string[] FormFactors = Enum.GetNames<FormFactor>();
    public static readonly string[] CpuClasses = Enum.GetNames<CpuClass>();
    public static readonly string[] GpuVendors = Enum.GetNames<GpuVendor>();
    public static readonly string[] AdapterKinds = Enum.GetNames<NetAdapterKind>();
    public static readonly string[] DeviceKinds = Enum.GetNames<DeviceKind>();
    public static readonly string[] StartTypes = Enum.GetNames<ServiceStartType>();
    public static readonly string[] PowerSides = Enum.GetNames<PowerSide>();
    public static readonly string[] PowerSchemeOps = Enum.GetNames<PowerSchemeOperation>();
    public static readonly string[] ParameterKinds = Enum.GetNames<TweakParameterKind>();

    /// <summary>Where a parameter's value comes from when none is given (Planner.DefaultValue).</summary>
    public static readonly string[] ParameterDefaults = ["gameLibraries"];

    /// <summary>The detectors IGuidedChecks.IsDone knows.</summary>
    public static readonly string[] GuidedDetectors = ["powerOverlayBestPerformanceAc"];

    public static readonly string[] Hives = ["HKLM", "HKCU"];

    public static readonly string[] RegistryTypes = ["DWORD", "QWORD", "SZ", "EXPAND_SZ", "MULTI_SZ", "BINARY"];

    /// <summary>How many integers each SystemParameters SPI takes.</summary>
    public static readonly Dictionary<string, int> SpiArity = new(StringComparer.Ordinal)
    {
        ["SPI_SETMOUSE"] = 3,
        ["SPI_SETANIMATION"] = 1,
        ["SPI_SETMENUANIMATION"] = 1,
        ["SPI_SETTOOLTIPANIMATION"] = 1,
        ["SPI_SETCOMBOBOXANIMATION"] = 1,
        ["SPI_SETLISTBOXSMOOTHSCROLLING"] = 1,
        ["SPI_SETCLIENTAREAANIMATION"] = 1,
        ["SPI_SETCURSORSHADOW"] = 1,
        ["SPI_SETDROPSHADOW"] = 1,
        ["SPI_SETMENUSHOWDELAY"] = 1,
    };

    /// <summary>The accessibility SPIs whose flags SystemParametersFlags clears.</summary>
    public static readonly string[] SpiFlags = ["SPI_SETSTICKYKEYS", "SPI_SETFILTERKEYS", "SPI_SETTOGGLEKEYS"];
}
