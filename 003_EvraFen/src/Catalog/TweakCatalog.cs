/*
 * Builds a read-only tweak catalog from named JSON text files. LoadEmbedded reads every manifest
 * resource under a fixed prefix, in ordinal name order, and passes the name/text pairs to Load.
 * Load runs per-file and catalog-wide validation into one shared diagnostics list and throws if
 * anything was recorded. Only after that does Map turn each parsed tweak node into a
 * TweakDefinition, with helpers for conditions, actions, parameters and registry data. Those
 * helpers cast and parse without guarding, so they depend on validation having passed first.
 */
using System.Reflection;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using EvraFen.Shared.Catalog;
using EvraFen.Shared.Json;

namespace EvraFen.Catalog;

public sealed class TweakCatalog : ITweakLookup
{
    public const string CatalogVersion = "2026.10.1";

    /// <summary>
    /// Every embedded catalog resource name starts with this prefix, and LoadEmbedded strips it off
    /// to leave the file name used in diagnostics.
    /// </summary>
    private const string ResourcePrefix = "EvraFen.Catalog.Tweaks.";
    /// <summary>
    /// Built with ordinal comparison, so Find is case-sensitive: "Foo" and "foo" are different
    /// identifiers.
    /// </summary>
    private readonly Dictionary<string, TweakDefinition> _byId;

    private TweakCatalog(IReadOnlyList<TweakDefinition> tweaks)
    {
        All = tweaks;
        // ToDictionary throws ArgumentException when two tweaks share an Id, so identifiers must
        // be unique across all files for construction to succeed; All keeps the original order
        // while this index serves Find.
        _byId = tweaks.ToDictionary(static t => t.Id, StringComparer.Ordinal);
    }

    public string Version => CatalogVersion;

    public IReadOnlyList<TweakDefinition> All { get; }

    /// <summary>
    /// Returns null for an identifier that no loaded tweak has.
    /// </summary>
    public TweakDefinition? Find(string id) => _byId.GetValueOrDefault(id);

    public static TweakCatalog LoadEmbedded()
    {
        var assembly = typeof(TweakCatalog).Assembly;
        var files = new List<(string Name, string Text)>();
        // Sorting the names makes load order, and therefore the order of All, the same on every
        // run; ordinal order puts uppercase before lowercase, so "Zeta.json" sorts ahead of
        // "alpha.json".
        var names = assembly.GetManifestResourceNames()
            .Where(static n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal))
            .Order(StringComparer.Ordinal);
        foreach (var resource in names) {
            // The name came from GetManifestResourceNames on the same assembly, which is why the
            // stream is taken as non-null.
            using var stream = assembly.GetManifestResourceStream(resource)!;
            using var reader = new StreamReader(stream);
            // Slicing off the prefix turns "EvraFen.Catalog.Tweaks.Power.json" into "Power.json".
            files.Add((resource[ResourcePrefix.Length..], reader.ReadToEnd()));
        }

        return Load(files);
    }

    public static TweakCatalog Load(IEnumerable<(string File, string Text)> files)
    {
        var diagnostics = new List<CatalogDiagnostic>();
        // ToList forces every file through ValidateFile before the catalog-wide pass, and the
        // shared list collects diagnostics from all files instead of stopping at the first bad
        // one.
        var parsed = files.Select(f => CatalogValidator.ValidateFile(f.File, f.Text, diagnostics)).ToList();
        CatalogValidator.ValidateCatalog(parsed, diagnostics);
        // Any recorded diagnostic rejects the whole load, so a catalog is either complete or not
        // built at all.
        if (diagnostics.Count > 0) {
            throw new CatalogLoadException(diagnostics.Select(static d => d.ToString()).ToList());
        }

        // Flattens per-file results in file order, then in-file order, and maps only after
        // validation so Map can assume well-formed nodes.
        var tweaks = parsed.SelectMany(static r => r.Tweaks).Select(static t => Map(t.Node)).ToList();
        return new TweakCatalog(tweaks);
    }

    // --- parsed tree -> model ---

    private static TweakDefinition Map(JsonObject o)
    {
        // A missing or non-boolean autoProfile defaults to true and a missing order to 0, while a
        // missing required enum such as category makes Enum throw.
        var conditions = o.Get("conditions") as JsonObject;
        var actions = o.Get("actions") as JsonArray;
        var autoProfileConditions = o.Get("autoProfileConditions") as JsonObject;
        var guided = o.Get("guided") as JsonObject;
        var parameters = o.Get("parameters") as JsonArray;
        var benchMeasure = Str(o, "benchMeasure");
        var severity = Str(o, "severity");
        var debloatLevel = Str(o, "debloatLevel");
        return new TweakDefinition {
            Id = Str(o, "id")!,
            Name = Str(o, "name")!,
            Category = Enum<TweakCategory>(o, "category"),
            Tier = Enum<Tier>(o, "tier"),
            Evidence = Enum<Evidence>(o, "evidence"),
            Impact = Enum<Impact>(o, "impact"),
            Status = Enum<VerificationStatus>(o, "status"),
            What = Str(o, "what")!,
            Why = Str(o, "why")!,
            Tradeoff = Str(o, "tradeoff")!,
            Activation = Enum<Activation>(o, "activation"),
            AutoProfile = Bool(o, "autoProfile") ?? true,
            ExclusiveGroup = Str(o, "exclusiveGroup"),
            Order = (int)(Int(o, "order") ?? 0),
            // Absent conditions become ConditionSet.None, whereas absent autoProfileConditions
            // stay null, so the two are handled differently downstream.
            Conditions = conditions is null ? ConditionSet.None : MapConditions(conditions),
            Actions = actions is null
                ? Array.Empty<ActionDefinition>()
                : [.. actions.Items.Cast<JsonObject>().Select(MapAction)],
            // The sources array is required: the unguarded cast and null-forgiving operator throw
            // if it is missing or not an array of strings.
            Sources = [.. ((JsonArray)o.Get("sources")!).Items.Cast<JsonString>().Select(static s => s.Value)],
            Notes = Str(o, "notes"),
            AutoProfileConditions = autoProfileConditions is null ? null : MapConditions(autoProfileConditions),
            Guided = guided is null
                ? null
                : new GuidedStep(Str(guided, "uri")!, Str(guided, "steps")!, Str(guided, "detector")),
            Parameters = parameters is null
                ? Array.Empty<TweakParameter>()
                : [.. parameters.Items.Cast<JsonObject>().Select(MapParameter)],
            // Absent values stay null; a present value must match a BenchMeasure member name or
            // System.Enum.Parse throws.
            BenchMeasure = benchMeasure is null ? null : System.Enum.Parse<BenchMeasure>(benchMeasure),
            Severity = severity is null ? null : System.Enum.Parse<DetoxSeverity>(severity),
            DebloatLevel = debloatLevel is null ? null : System.Enum.Parse<DebloatLevel>(debloatLevel)
        };
    }

    /// <summary>
    /// A missing choices array becomes empty rather than null, while a missing default stays null.
    /// </summary>
    private static TweakParameter MapParameter(JsonObject p) =>
        new(
            Str(p, "name"),
            Enum<TweakParameterKind>(p, "kind"),
            StrList(p, "choices") ?? Array.Empty<string>(),
            Str(p, "default"));

    /// <summary>
    /// Enum lists stay null when absent, but RequiresTweak and ConflictsWith fall back to empty
    /// arrays. Both GPU capability flags are null when the nested gpuCaps object is missing.
    /// </summary>
    private static ConditionSet MapConditions(JsonObject c)
    {
        var gpu = c.Get("gpuCaps") as JsonObject;
        return new ConditionSet {
            MinBuild = (int?)Int(c, "minBuild"),
            MaxBuild = (int?)Int(c, "maxBuild"),
            Os = EnumList<OsFamily>(c, "os"),
            FormFactor = EnumList<FormFactor>(c, "formFactor"),
            CpuClass = EnumList<CpuClass>(c, "cpuClass"),
            GpuVendor = EnumList<GpuVendor>(c, "gpuVendor"),
            HasWifi = Bool(c, "hasWifi"),
            HasEthernet = Bool(c, "hasEthernet"),
            MinRamGb = (int?)Int(c, "minRamGb"),
            DomainJoined = Bool(c, "domainJoined"),
            ThirdPartyAntivirus = Bool(c, "thirdPartyAntivirus"),
            XboxGames = Bool(c, "xboxGames"),
            ModernStandby = Bool(c, "modernStandby"),
            HybridGpu = Bool(c, "hybridGpu"),
            RecallInstalled = Bool(c, "recallInstalled"),
            Insider = Bool(c, "insider"),
            GpuHwSchSupported = gpu is null ? null : Bool(gpu, "hwSchSupported"),
            GpuHwSchEnabledByDefault = gpu is null ? null : Bool(gpu, "hwSchEnabledByDefault"),
            NicKeyword = Str(c, "nicKeyword"),
            RequiresTweak = StrList(c, "requiresTweak") ?? Array.Empty<string>(),
            ConflictsWith = StrList(c, "conflictsWith") ?? Array.Empty<string>()
        };
    }

    private static ActionDefinition MapAction(JsonObject a)
    {
        // The action kind string selects the concrete action type. RegistryListToken with remove
        // true passes a null value. PowerScheme treats any op other than "Activate" as Duplicate,
        // taking source and name. A PowerSetting scheme of "Active" maps to a null GUID, and
        // checked throws OverflowException for a value outside the uint range. SystemParameters
        // values are parsed as signed ints, and QosDscp uses 46 when dscp is absent. A missing
        // kind reaches the last arm and throws.
        ActionDefinition action = Str(a, "kind") switch {
            "RegistryValue" => MapRegistryValue(a),
            "RegistryListToken" => new RegistryListTokenAction(
                Root(a), Str(a, "path"), Str(a, "name"), Str(a, "token"),
                Bool(a, "remove") == true ? null : Str(a, "value")),
            "SystemParameters" => new SystemParametersAction(
                Spi(Str(a, "spi")),
                [.. ((JsonArray)a.Get("value")!).Items.Cast<JsonNumber>()
                    .Select(static n => int.Parse(n.Raw, System.Globalization.NumberStyles.AllowLeadingSign,
                        System.Globalization.CultureInfo.InvariantCulture))]),
            "SystemParametersFlags" => new SystemParametersFlagsAction(
                Spi(Str(a, "spi")),
                ClearMask: (uint)Int(a, "clearMask")!.Value,
                SkipIfAnyMask: (uint)(Int(a, "skipIfAny") ?? 0)),
            "DisplayRefreshMax" => new DisplayRefreshMaxAction(),
            "NetAdapterProperty" => new NetAdapterPropertyAction(
                Enum<NetAdapterKind>(a, "adapterKind"), Str(a, "keyword"), Str(a, "value")),
            "DnsServers" => new DnsServersAction(Param(a, "provider")),
            "StartupItems" => new StartupItemsAction(Param(a, "items")),
            "SearchExclusions" => new SearchExclusionsAction(Param(a, "folders")),
            "ServiceStartup" => new ServiceStartupAction(
                Str(a, "service"), Enum<ServiceStartType>(a, "startType"), Bool(a, "delayed")),
            "PowerScheme" => Str(a, "op") == "Activate"
                ? new PowerSchemeAction(
                    PowerSchemeOperation.Activate, Guid.Parse(Str(a, "scheme")), null)
                : new PowerSchemeAction(
                    PowerSchemeOperation.DuplicateAndActivate, Guid.Parse(Str(a, "source")), Str(a, "name")),
            "PowerSetting" => new PowerSettingAction(
                Str(a, "scheme") == "Active" ? null : Guid.Parse(Str(a, "scheme")),
                Guid.Parse(Str(a, "subgroup")),
                Guid.Parse(Str(a, "setting")),
                Enum<PowerSide>(a, "side"),
                checked((uint)Int(a, "value")!.Value)),
            "ScheduledTask" => new ScheduledTaskAction(
                Str(a, "path"), Bool(a, "enabled")!.Value),
            "IfeoPerfOptions" => new IfeoPerfOptionsAction(
                Param(a, "executables"), Param(a, "priority")),
            "GpuPreference" => new GpuPreferenceAction(Param(a, "executables")),
            "MemoryCompression" => new MemoryCompressionAction(Bool(a, "enabled")!.Value),
            "DeviceInterrupt" => new DeviceInterruptAction(Enum<DeviceKind>(a, "device")),
            "QosDscp" => new QosDscpAction(
                Param(a, "executables"), (int)(Int(a, "dscp") ?? 46)),
            "Bcd" => new BcdElementAction(Str(a, "element")) {
                When = StrList(a, "when")
            },
            "AppxPackage" => new AppxPackageAction(Str(a, "family"), Str(a, "productId")),
            "AgentLogonTask" => new AgentLogonTaskAction(),
            var other => throw new InvalidOperationException($"Unsupported action kind {other}.")
        };

        // The with-expression copies the mapped action and sets Optional, which defaults to false
        // when absent or not a boolean.
        return action with { Optional = Bool(a, "optional") ?? false };
    }

    private static RegistryValueAction MapRegistryValue(JsonObject a)
    {
        var whenNodes = a.Get("when") as JsonArray;
        // Each when value is converted with the declared type when one exists; otherwise its kind
        // is inferred per element, so mixed element kinds are possible only without a type.
        IReadOnlyList<RegistryData>? when = whenNodes is null
            ? null
            : [.. whenNodes.Items.Select(v =>
                Data(RegistryData.ParseKind(Str(a, "type") ?? CatalogValidator.InferRegistryType(v)), v))];

        // A delete action carries null data and keeps When, but never gets Accept or
        // SatisfiedIfAbsent.
        if (Bool(a, "delete") == true) {
            return new RegistryValueAction(
                Root(a), Str(a, "path"), Str(a, "name"), null) { When = when };
        }

        var kind = RegistryData.ParseKind(Str(a, "type"));
        var accept = a.Get("accept") as JsonArray;
        // Accepted alternatives are parsed with the same kind as the main value; with no accept
        // array the list is empty rather than null.
        IReadOnlyList<RegistryData> acceptValues = accept is null
            ? new List<RegistryData>()
            : [.. accept.Items.Select(v => Data(kind, v))];
        return new RegistryValueAction(
            Root(a), Str(a, "path"), Str(a, "name"), Data(kind, a.Get("value"))) {
            SatisfiedIfAbsent = Bool(a, "satisfiedIfAbsent") ?? false,
            Accept = acceptValues,
            When = when
        };
    }

    /// <summary>
    /// NumberStyles.None accepts digits only, with no sign, whitespace or hex prefix. "4294967295"
    /// fits a DWord, while "4294967296" or "-1" throws. Binary text is upper-cased, so "0a1b" is
    /// stored as "0A1B". A node of the wrong JSON type throws InvalidCastException.
    /// </summary>
    private static RegistryData Data(RegistryKind kind, JsonNode node) => kind switch {
        RegistryKind.DWord => RegistryData.DWord(
            uint.Parse(((JsonNumber)node).Raw, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture)),
        RegistryKind.QWord => RegistryData.QWord(
            ulong.Parse(((JsonNumber)node).Raw, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture)),
        RegistryKind.String => RegistryData.String(((JsonString)node).Value),
        RegistryKind.ExpandString => RegistryData.ExpandString(((JsonString)node).Value),
        RegistryKind.MultiString => RegistryData.MultiString(
            ((JsonArray)node).Items.Cast<JsonString>().Select(static s => s.Value)),
        RegistryKind.Binary => new RegistryData(
            RegistryKind.Binary, ((JsonString)node).Value.ToUpperInvariant()),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
    };

    /// <summary>
    /// Names must match exactly, including case; any other SPI name throws.
    /// </summary>
    private static SpiSetting Spi(string name) => name switch {
        "SPI_SETMOUSE" => SpiSetting.Mouse,
        "SPI_SETANIMATION" => SpiSetting.MinAnimate,
        "SPI_SETMENUANIMATION" => SpiSetting.MenuAnimation,
        "SPI_SETTOOLTIPANIMATION" => SpiSetting.TooltipAnimation,
        "SPI_SETCOMBOBOXANIMATION" => SpiSetting.ComboBoxAnimation,
        "SPI_SETLISTBOXSMOOTHSCROLLING" => SpiSetting.ListBoxSmoothScrolling,
        "SPI_SETCLIENTAREAANIMATION" => SpiSetting.ClientAreaAnimation,
        "SPI_SETCURSORSHADOW" => SpiSetting.CursorShadow,
        "SPI_SETDROPSHADOW" => SpiSetting.DropShadow,
        "SPI_SETMENUSHOWDELAY" => SpiSetting.MenuShowDelay,
        "SPI_SETSTICKYKEYS" => SpiSetting.StickyKeys,
        "SPI_SETFILTERKEYS" => SpiSetting.FilterKeys,
        "SPI_SETTOGGLEKEYS" => SpiSetting.ToggleKeys,
        _ => throw new InvalidOperationException($"Unsupported SPI {name}.")
    };

    private static string Param(JsonObject a, string property)
    {
        var value = Str(a, property);
        // Drops as many leading characters as "$param:" has, so "$param:provider" yields
        // "provider", the parameter name the action refers to.
        return value["$param:".Length..];
    }

    /// <summary>
    /// Only the exact string "HKLM" selects the machine hive; anything else, including a missing
    /// hive, maps to HKCU.
    /// </summary>
    private static RegistryRoot Root(JsonObject a) => Str(a, "hive") == "HKLM"
        ? RegistryRoot.LocalMachine
        : RegistryRoot.CurrentUser;

    /// <summary>
    /// Null when the property is absent or is not a JSON string.
    /// </summary>
    private static string? Str(JsonObject o, string name) =>
        (o.Get(name) as JsonString)?.Value;

    /// <summary>
    /// Only true and false literals produce a value; a null literal or the string "true" yields
    /// null.
    /// </summary>
    private static bool? Bool(JsonObject o, string name) =>
        o.Get(name) is JsonLiteral { Kind: JsonKind.True or JsonKind.False } l ? l.BooleanValue : null;

    /// <summary>
    /// Null when the property is absent, not a number, or rejected by TryGetInt64.
    /// </summary>
    private static long? Int(JsonObject o, string name) =>
        o.Get(name) is JsonNumber n && n.TryGetInt64(out var value) ? value : null;

    /// <summary>
    /// Throws when the property is missing, because a null name reaches System.Enum.Parse, or when
    /// the name matches no member.
    /// </summary>
    private static T Enum<T>(JsonObject o, string name) where T : struct, Enum =>
        System.Enum.Parse<T>(Str(o, name)!);

    /// <summary>
    /// An absent property yields null, not an empty list, so callers can tell "no filter" apart
    /// from an empty one.
    /// </summary>
    private static IReadOnlyList<T>? EnumList<T>(JsonObject o, string name) where T : struct, Enum =>
        o.Get(name) is JsonArray a
            ? [.. a.Items.Cast<JsonString>().Select(static s => System.Enum.Parse<T>(s.Value))]
            : null;

    /// <summary>
    /// Like EnumList, returns null for an absent property and throws if any array item is not a
    /// string.
    /// </summary>
    private static IReadOnlyList<string>? StrList(JsonObject o, string name) =>
        o.Get(name) is JsonArray a
            ? [.. a.Items.Cast<JsonString>().Select(static s => s.Value)]
            : null;
}
