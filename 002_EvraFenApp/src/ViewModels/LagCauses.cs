/*
 * Builds the lag causes shown for one complaint, already sorted for the panel. For the complaint,
 * the causes come from three places in this order: the audit findings listed in Findings, one
 * check specific to the complaint, and then heavy programs, drift and pending tweaks, which apply
 * to every complaint. Each cause is added to a single list as a NextStepPlan, and the list is
 * sorted by tone at the end. Only the pure lookup table and the key constants are shared, so calls
 * need no particular order.
 */
using EvraFen.App.Localization;
using EvraFen.App.Services;
using EvraFen.Bench.Model;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

/// <summary>
/// A causa real do lag, achada na auditoria do alvo.
///
/// Mostra só os motivos que o motor achou de fato. O que não foi achado não
/// aparece: nada de "dica" inventada.
/// </summary>
public static class LagCauses
{
    /// <summary>Por queixa, os códigos do motor que a explicam.</summary>
    public static readonly IReadOnlyDictionary<LagProblem, IReadOnlyList<FindingCode>> Findings =
        new Dictionary<LagProblem, IReadOnlyList<FindingCode>>
        {
            [LagProblem.Stutter] = Array.Empty<FindingCode>(),
            [LagProblem.Ping] = Array.Empty<FindingCode>(),
            [LagProblem.Online] = new[] { FindingCode.OverlaysRunning, FindingCode.AntiCheatDetected },
            [LagProblem.SlowPc] = new[]
            {
                FindingCode.StartupItems,
                FindingCode.HagsAvailableNotEnabled, FindingCode.SystemDiskHdd, FindingCode.GameLibraryOnHdd,
                FindingCode.PowerPlanBalancedOnDesktop, FindingCode.VbsHvciRunning,
            },
        };

    /// <summary>
    /// Caps how many heavy program names go into the cause text; with five heavy groups, only the
    /// first three are joined.
    /// </summary>
    public const int HeavyShown = 3;

    /// <summary>
    /// Used to pick only the latency runs that actually measured the gateway.
    /// </summary>
    private static readonly string GatewayMedianKey =
        "net." + MetricKeys.GatewayTarget + ".median_ms";

    /// <summary>
    /// Reads the packet loss to the gateway from the chosen run.
    /// </summary>
    public static readonly string GatewayLossKey =
        "net." + MetricKeys.GatewayTarget + ".loss_pct";

    /// <summary>
    /// As causas achadas para esta queixa, já na ordem em que o painel as mostra:
    /// primeiro os erros, depois os avisos, depois o resto.
    /// </summary>
    public static IReadOnlyList<NextStepPlan> For(LagProblem problem, MachineState state, TaskManagerView? programs)
    {
        var audit = state.Audit;
        var causes = new List<NextStepPlan>();

        // Os achados da auditoria que explicam a queixa, cada um com o seu texto
        // e — quando o motor aponta — o caminho de conserto.
        foreach (var code in Findings[problem])
            foreach (var finding in audit.Findings.Where(f => f.Code == code))
            {
                // Only VisualEffects is sent to the startup step; a finding at Problem level
                // becomes a Warning and any other level becomes Info, and the title key is built
                // from the code, for example "Lag.Cause.PowerSaver".
                var kind = code == FindingCode.StartupItems ? NextStepKind.Startup : NextStepKind.Advice;
                causes.Add(new NextStepPlan(kind,
                    finding.Level == FindingLevel.Warning ? Tone.Warning : Tone.Info,
                    UiText.Get("Lag.Cause." + code), DomainText.Finding(finding),
                    finding.RelatedTweak, finding.GuidedUri));
            }

        // Online has no case here, so it gets only its findings and the causes shared by every
        // complaint.
        switch (problem)
        {
            case LagProblem.Stutter:
                AddBottleneck(state, causes);
                break;
            case LagProblem.Ping:
                AddNetwork(state, causes);
                break;
            case LagProblem.SlowPc:
            {
                // Os itens de arranque que um toque desliga: habilitados e que
                // podem ser trocados.
                var idle = state.Profile.Hardware?.StartupItems.Count(i => i.Enabled && StartupManager.CanSwitch(i)) ?? 0;
                // Below eight enabled, switchable items nothing is added; seven gives no cause,
                // and a profile without hardware counts as zero.
                if (idle >= 8)
                {
                    causes.Add(new NextStepPlan(NextStepKind.Startup, Tone.Info,
                        UiText.Format("NextStep.Startup", idle),
                        UiText.Get("NextStep.StartupDetail")));
                }
                break;
            }
        }

        // O navegador e os programas que estão lá à toa — em qualquer queixa.
        var heavy = programs?.Groups.Where(g => g.Heavy).Take(HeavyShown).Select(g => g.Name).ToList();
        // heavy is null when no program view was given, and the pattern rejects both null and an
        // empty list.
        if (heavy is { Count: > 0 })
        {
            causes.Add(new NextStepPlan(NextStepKind.Programs, Tone.Warning,
                UiText.Format("Lag.Cause.Heavy", string.Join(", ", heavy)), UiText.Get("Lag.Cause.HeavyDetail")));
        }

        // Drift: um tweak do catálogo que o Windows já desfez.
        if (audit.Drift.Count > 0)
        {
            causes.Add(new NextStepPlan(NextStepKind.Drift, Tone.Warning,
                UiText.Format(audit.Drift.Count == 1 ? "NextStep.Drift" : "NextStep.Drifts", audit.Drift.Count),
                UiText.Get("NextStep.DriftDetail")));
        }

        // Os tweaks recomendados que entram no perfil automático.
        var tweaks = audit.Catalog.Tweaks.Count(t => t.Definition.AutoProfile && t.Kind == PertinenceKind.Pertinent);
        // Counts only tweaks that are both part of the automatic profile and recommended.
        if (tweaks > 0)
        {
            causes.Add(new NextStepPlan(NextStepKind.Optimize, Tone.Accent,
                UiText.Format(tweaks == 1 ? "NextStep.Optimize" : "NextStep.OptimizeMany", tweaks),
                UiText.Get("NextStep.OptimizeDetail")));
        }

        // OrderBy is stable, so within one tone the insertion order is kept; Accent and Info share
        // rank 2, and an optimize cause stays after the Info findings added before it.
        return [.. causes.OrderBy(c => c.Tone switch { Tone.Error => 0, Tone.Warning => 1, _ => 2 })];
    }

    private static void AddBottleneck(MachineState state, List<NextStepPlan> causes)
    {
        // Takes the newest frames run; MaxBy gives null when there are none.
        var run = state.BenchRuns.Where(r => r.Kind == BenchKind.Frames)
            .MaxBy(r => r.StartedAt);
        // The bottleneck name becomes part of the text key, for example "GPU" gives
        // "Lag.Cause.BottleneckGPU"; any other value adds nothing.
        if (run?.Detail is FramesDetail detail && detail.Bottleneck is "GPU" or "CPU")
        {
            causes.Add(new NextStepPlan(NextStepKind.Bench, Tone.Info,
                UiText.Format("Lag.Cause.Bottleneck" + detail.Bottleneck, run.Target ?? "?"),
                UiText.Format("Lag.Cause.BottleneckDetail" + detail.Bottleneck, Day(run))));
        }
    }

    private static void AddNetwork(MachineState state, List<NextStepPlan> causes)
    {
        // O rádio em uso — o Wi‑Fi que importa é o que TEM gateway, não um
        // Wi‑Fi desligado de fundo.
        var up = state.Profile.Hardware?.NetAdapters.Where(a => a.Up && a.HasGateway).ToList() ?? new();
        // The Count check is needed because All returns true on an empty list, which would blame
        // Wi-Fi when no adapter is connected.
        if (up.Count > 0 && up.All(a => a.Kind == NetAdapterKind.Wifi))
        {
            causes.Add(new NextStepPlan(NextStepKind.Advice, Tone.Info, UiText.Get("Lag.Cause.Wifi"),
                UiText.Get("Lag.Cause.WifiDetail")));
        }

        // Dessa corrida — a do gateway é a rede de verdade; sem ela, nenhuma
        // causa de rede se sustenta.
        var run = state.BenchRuns
            .Where(r => r.Kind == BenchKind.Network && r.Metrics.Any(m => m.Key == GatewayMedianKey))
            .MaxBy(r => r.StartedAt);
        // Without a gateway run, only the not-measured cause is added and the loss check is
        // skipped.
        if (run is null)
        {
            causes.Add(new NextStepPlan(NextStepKind.Measure, Tone.Info, UiText.Get("Lag.Cause.PingNotMeasured"),
                UiText.Get("Lag.Cause.PingNotMeasuredDetail")));
            return;
        }

        // Pacote perdido no caminho até o roteador é defeito de rede.
        var loss = run.Metrics.FirstOrDefault(m => m.Key == GatewayLossKey);
        // A missing loss metric or a loss of zero adds nothing; "0.#" shows 3.0 as "3" and 0.5 as
        // "0.5".
        if (loss is { Value: > 0 })
        {
            causes.Add(new NextStepPlan(NextStepKind.Bench, Tone.Warning,
                UiText.Format("Lag.Cause.GatewayLoss", loss.Value.ToString("0.#")),
                UiText.Format("Lag.Cause.GatewayLossDetail", Day(run))));
        }
    }

    /// <summary>
    /// Shows the run's local day and month, for example "05/03".
    /// </summary>
    private static string Day(BenchRun run) => run.StartedAt.ToLocalTime().ToString("dd/MM");
}
