using System.Globalization;
using EvraFen.Bench.Analysis;
using EvraFen.Bench.Model;

namespace EvraFen.Texts;

/// <summary>
/// The bench's user-facing words: kinds, phases, metric names, values, verdicts and the conditions
/// a measurement was taken under. Numbers follow the current culture.
/// </summary>
public static class BenchText
{
    private static readonly Dictionary<string, string> Metrics = new(StringComparer.Ordinal)
    {
        ["dpc.max_us"] = "DPC · maximum",
        ["dpc.mean_us"] = "DPC · moyenne",
        ["dpc.p99_us"] = "DPC · 99e centile",
        ["dpc.p999_us"] = "DPC · 99,9e centile",
        ["isr.max_us"] = "ISR · maximum",
        ["isr.mean_us"] = "ISR · moyenne",
        ["isr.p99_us"] = "ISR · 99e centile",
        ["isr.p999_us"] = "ISR · 99,9e centile",
        ["frames.avg_fps"] = "Images/s · moyenne",
        ["frames.low1_fps"] = "Images/s · 1 % bas",
        ["frames.low01_fps"] = "Images/s · 0,1 % bas",
        ["frames.frametime_stddev_ms"] = "Frametime · écart type",
        ["frames.stutters_per_min"] = "Saccades par minute",
        ["boot.time_ms"] = "Démarrage · durée",
        ["boot.mainpath_ms"] = "Démarrage · chemin principal",
        ["boot.postboot_ms"] = "Démarrage · après ouverture de session",
        ["idle.cpu_pct"] = "Repos · CPU",
        ["idle.committed_mb"] = "Repos · mémoire engagée",
        ["idle.available_mb"] = "Repos · mémoire disponible",
        ["idle.processes"] = "Repos · processus",
        ["idle.threads"] = "Repos · threads",
        ["idle.handles"] = "Repos · handles",
        ["idle.services"] = "Repos · services actifs",
        ["idle.startup_items"] = "Repos · programmes au démarrage",
    };

    private static readonly Dictionary<string, string> NetworkStats = new(StringComparer.Ordinal)
    {
        ["median_ms"] = "médiane",
        ["p95_ms"] = "95e centile",
        ["jitter_ms"] = "gigue",
        ["loss_pct"] = "perte",
    };

    public static string Kind(BenchKind kind) => kind switch
    {
        BenchKind.Dpc => "latence DPC/ISR",
        BenchKind.Frames => "frametimes",
        BenchKind.Network => "réseau",
        BenchKind.Boot => "démarrage",
        BenchKind.Idle => "repos",
        _ => kind.ToString(),
    };

    public static string Phase(BenchPhase phase) => phase switch
    {
        BenchPhase.Baseline => "référence",
        BenchPhase.After => "après",
        _ => phase.ToString(),
    };

    /// <summary>The gateway keeps its role as its name; any other target is its address.</summary>
    public static string Target(string name) => name == MetricKeys.GatewayTarget ? "passerelle" : name;

    /// <summary>A metric's name; a key not known here is shown as it is.</summary>
    public static string Metric(string key)
    {
        if (Metrics.TryGetValue(key, out var text))
            return text;
        if (MetricKeys.SplitNetwork(key) is { } network)
            return $"Ping {Target(network.Name)} · {(NetworkStats.TryGetValue(network.Stat, out var stat) ? stat : network.Stat)}";
        return key;
    }

    /// <summary>A value with its unit: counts without decimals, measures with one.</summary>
    public static string Value(double value, string unit) =>
        Number(value, unit.Length == 0 ? 0 : 1) + (unit.Length == 0 ? string.Empty : " " + unit);

    /// <summary>A metric's value with the precision its key calls for: counts have no decimals.</summary>
    public static string MetricValue(string key, double value, string unit)
    {
        var measured = key.EndsWith("_us", StringComparison.Ordinal) || key.EndsWith("_ms", StringComparison.Ordinal)
            || key.EndsWith("_fps", StringComparison.Ordinal) || key.EndsWith("_pct", StringComparison.Ordinal)
            || key.EndsWith("_per_min", StringComparison.Ordinal);
        return Number(value, measured ? 1 : 0) + (unit.Length == 0 ? string.Empty : " " + unit);
    }

    /// <summary>A signed change; a dash when it could not be computed.</summary>
    public static string Percent(double? percent) =>
        percent is { } p ? (p > 0 ? "+" : string.Empty) + Number(p, 1) + " %" : "—";

    public static string Verdict(Verdict verdict) => verdict switch
    {
        Bench.Analysis.Verdict.Improved => "amélioré",
        Bench.Analysis.Verdict.WithinNoise => "dans le bruit",
        Bench.Analysis.Verdict.Regressed => "dégradé",
        Bench.Analysis.Verdict.Indicative => "indicatif (moins de 3 mesures)",
        _ => verdict.ToString(),
    };

    public static string Precondition(PreconditionCode code) => code switch
    {
        PreconditionCode.RecentBoot => "Démarrage récent : les services, l'indexation et le prefetch se stabilisent encore (attendre 5 minutes).",
        PreconditionCode.OnBattery => "Sur batterie : les performances sont bridées par la gestion d'énergie.",
        PreconditionCode.PowerSourceUnknown => "Source d'alimentation inconnue.",
        PreconditionCode.RebootPending => "Un redémarrage est en attente.",
        PreconditionCode.BuildDiffers => "La version de Windows diffère de celle de la référence.",
        PreconditionCode.PowerSchemeDiffers => "Le mode d'alimentation diffère de celui de la référence.",
        PreconditionCode.DriverDiffers => "Le pilote graphique diffère de celui de la référence.",
        PreconditionCode.OverlaysDiffer => "Les overlays actifs diffèrent de ceux de la référence.",
        _ => code.ToString(),
    };

    private static string Number(double value, int decimals) =>
        value.ToString(decimals == 0 ? "N0" : "N" + decimals.ToString(CultureInfo.InvariantCulture), CultureInfo.CurrentCulture);
}
