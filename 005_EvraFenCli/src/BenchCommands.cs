/*
 * Builds the `bench` and `report` subcommands with System.CommandLine. Every measurement
 * subcommand (dpc, frames, net, boot, idle) goes through Measure, which adds --phase, --out and
 * --json and hands the finished request to Run. Run prints preflight warnings based on the stored
 * runs, performs the measurement synchronously, prints it, stores it only when elevated, and
 * optionally exports it. list, compare and report read runs either from the store through Load or
 * from explicit --run files through ReadFiles. Exit codes are 0 for success, 1 for unavailable,
 * failed or cancelled, 2 for bad input or unreadable run files, and 3 for missing administrator
 * rights.
 */
using System.CommandLine;
using System.Text.Json;
using EvraFen.Bench;
using EvraFen.Bench.Analysis;
using EvraFen.Bench.Model;
using EvraFen.Bench.Network;
using EvraFen.Bench.Storage;
using EvraFen.Texts;
using EvraFen.Texts.Reports;

namespace EvraFen.Cli;

/// <summary>
/// La sous-commande <c>bench</c> : mesure avant/après. Toutes ses mesures sont en lecture
/// seule (aucun changement système).
/// </summary>
internal static class BenchCommands
{
    /// <summary>
    /// Shared help text so that every --json option (measurements, list, compare) shows the same
    /// description.
    /// </summary>
    private const string JsonDescription = "Sortie JSON (schéma versionné), sans texte additionnel.";

    /// <summary>
    /// Each measurement lambda builds its request with BenchPhase.Baseline only as a placeholder;
    /// Measure replaces the phase with the parsed --phase value before Run sees it.
    /// </summary>
    public static Command CreateBench(CliHost host)
    {
        var bench = new Command("bench", "GALROZA Bench : mesures en lecture seule (latence DPC/ISR, frametimes, réseau, démarrage, repos), comparaison avant/après.");
        // dpc and frames each create their own seconds option instance, so every lambda reads the
        // value from the instance attached to its own command.
        var seconds = SecondsOption();

        // The default of 60 becomes TimeSpan.FromSeconds(60), and that duration is later shown by
        // Duration in the "running" message.
        var dpc = Measure(host, "dpc", "Latence DPC/ISR par session ETW noyau privée, au repos (droits administrateur).", BenchKind.Dpc, [seconds],
            _ => new BenchRequest(BenchKind.Dpc, BenchPhase.Baseline) { Duration = TimeSpan.FromSeconds(_.GetValue(seconds)) });
        bench.Subcommands.Add(dpc);

        var frameSeconds = SecondsOption();
        var process = new Option<string>("--process") { Description = "Exécutable du jeu à mesurer, par exemple game.exe.", Required = true };
        var frames = Measure(host, "frames", "Frametimes d'un jeu par PresentMon (même scène, même durée, mêmes réglages à chaque mesure).", BenchKind.Frames, [process, frameSeconds],
            _ => new BenchRequest(BenchKind.Frames, BenchPhase.Baseline)
            {
                Target = _.GetValue(process),
                Duration = TimeSpan.FromSeconds(_.GetValue(frameSeconds)),
            });
        bench.Subcommands.Add(frames);

        // The default is the public target list joined with commas, so it goes through the same
        // split-and-resolve path as a user-supplied value.
        var targets = new Option<string>("--targets")
        {
            Description = "Cibles publiques séparées par des virgules (par défaut 1.1.1.1,8.8.8.8,9.9.9.9 ; la passerelle est toujours ajoutée).",
            DefaultValueFactory = _ => string.Join(",", NetworkBench.DefaultPublicTargets),
        };
        var count = new Option<int>("--count")
        {
            Description = "Nombre de pings par cible (100 par défaut).",
            DefaultValueFactory = _ => 100,
        };
        var yes = new Option<bool>("--yes") { Description = "Ne pas demander de confirmation (requis hors terminal interactif)." };
        var net = Measure(host, "net", "Ping ICMP de la passerelle et des cibles affichées avant l'envoi (seul trafic réseau d'GALROZA).", BenchKind.Network, [targets, count, yes], _ =>
        {
            // Without a bench service the request is returned unresolved and unconfirmed; Run then
            // reports the bench as unavailable and exits with 1.
            if (host.Bench is null)
            {
                return new BenchRequest(BenchKind.Network, BenchPhase.Baseline);
            }
            var resolved = host.Bench.Probes.NetworkTargets(_.GetValue(targets)!.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            // Confirmation happens while the request is being built, before Run, so a refusal or
            // missing --yes throws CliExitException and nothing is sent or measured.
            ConfirmTargets(host, resolved, _.GetValue(yes));
            // The ping count is clamped to 1..1000: 0 becomes 1 and 5000 becomes 1000.
            return new BenchRequest(BenchKind.Network, BenchPhase.Baseline) { Targets = resolved, Count = Math.Clamp(_.GetValue(count), 1, 1000) };
        });
        bench.Subcommands.Add(net);

        // Boot uses its own --count option because it has a different default (10) and a different
        // range from the net option.
        var boots = new Option<int>("--count")
        {
            Description = "Nombre de démarrages lus (10 par défaut).",
            DefaultValueFactory = _ => 10,
        };
        // The number of boots read is clamped to 1..100.
        bench.Subcommands.Add(Measure(host, "boot", "Durées des derniers démarrages, lues dans le journal Diagnostics-Performance (droits administrateur).", BenchKind.Boot, [boots],
            _ => new BenchRequest(BenchKind.Boot, BenchPhase.Baseline) { Count = Math.Clamp(_.GetValue(boots), 1, 100) }));

        // Idle has no extra options; StartupItems is null when the profile has no hardware
        // information.
        bench.Subcommands.Add(Measure(host, "idle", "Instantané au repos : CPU, mémoire, processus, threads, handles, services (à prendre après 5 minutes sans activité).", BenchKind.Idle, [], _ => new BenchRequest(BenchKind.Idle, BenchPhase.Baseline)
        {
            StartupItems = host.Profile.Hardware?.StartupItems.Count,
        }));

        var listJson = new Option<bool>("--json") { Description = JsonDescription };
        var list = new Command("list", "Liste les mesures enregistrées.") { listJson };
        list.SetAction(parse => CliApp.Guard(host, () => List(host, parse.GetValue(listJson))));
        bench.Subcommands.Add(list);

        var compareJson = new Option<bool>("--json") { Description = JsonDescription };
        var runs = RunsOption();
        var compare = new Command("compare", "Compare les mesures de référence et les mesures après changement, avec un verdict par métrique.") { runs, compareJson };
        // An absent --run yields null, which becomes an empty array and makes Compare fall back to
        // the stored runs.
        compare.SetAction(parse => CliApp.Guard(host, () => Compare(host, parse.GetValue(runs) ?? [], parse.GetValue(compareJson))));
        bench.Subcommands.Add(compare);
        return bench;
    }

    public static Command CreateReport(CliHost host)
    {
        var output = new Option<FileInfo>("--out") { Description = "Fichier HTML à écrire.", Required = true };
        var runs = RunsOption();
        var result = new Command("report", "Exporte un rapport HTML autonome (machine, tweaks appliqués et sources, mesures avant/après, verdicts).") { output, runs };
        result.SetAction(_ => CliApp.Guard(host, () => Report(host, _.GetValue(output)!, _.GetValue(runs) ?? [])));
        return result;
    }

    private static Option<int> SecondsOption() => new("--seconds")
    {
        Description = "Durée de la mesure en secondes (60 par défaut).",
        DefaultValueFactory = _ => 60,
    };

    /// <summary>
    /// AllowMultipleArgumentsPerToken accepts both "--run a.json b.json" and a repeated --run.
    /// </summary>
    private static Option<FileInfo[]> RunsOption()
    {
        var option = new Option<FileInfo[]>("--run") { Description = "Fichier de mesure exporté par --out (répétable) ; sinon, les mesures enregistrées." };
        option.AllowMultipleArgumentsPerToken = true;
        return option;
    }

    /// <summary>
    /// Wraps a kind-specific request factory in a command and appends the options common to every
    /// measurement after the kind-specific ones.
    /// </summary>
    private static Command Measure(CliHost host, string name, string description, BenchKind kind, Option[] options, Func<ParseResult, BenchRequest> request)
    {
        var phase = new Option<string>("--phase")
        {
            Description = "baseline (référence, avant changement) ou after (après changement).",
            DefaultValueFactory = _ => "baseline",
        };
        // Any value other than baseline or after is rejected by the parser before the action runs.
        phase.AcceptOnlyFromAmong("baseline", "after");
        var output = new Option<FileInfo>("--out") { Description = "Exporte aussi la mesure dans ce fichier JSON." };
        var json = new Option<bool>("--json") { Description = JsonDescription };

        var command = new Command(name, description);
        foreach (var item in options)
        {
            command.Options.Add(item);
        }
        command.Options.Add(phase);
        command.Options.Add(output);
        command.Options.Add(json);

        command.SetAction(parse => CliApp.Guard(host, () =>
        {
            // Only "after" selects the After phase; the default "baseline" maps to Baseline.
            var phaseValue = parse.GetValue(phase) == "after" ? BenchPhase.After : BenchPhase.Baseline;
            // The record `with` expression overrides the placeholder phase set by the factory
            // lambda.
            var built = request(parse) with { Phase = phaseValue };
            return Run(host, built, parse.GetValue(output), parse.GetValue(json));
        }));
        return command;
    }

    /// <summary>
    /// Returns 0 on success, 1 when the bench is unavailable or the measurement fails or is
    /// cancelled, and 3 when administrator rights are missing. Other exceptions propagate to
    /// CliApp.Guard.
    /// </summary>
    private static int Run(CliHost host, BenchRequest request, FileInfo? output, bool json)
    {
        if (host.Bench is null)
        {
            host.Error.WriteLine("GALROZA Bench indisponible.");
            return 1;
        }

        // Existing runs are loaded once and passed to both Preflight and RunAsync so both see the
        // same history.
        var existing = Load(host);
        // Preconditions are only printed as warnings on stderr; they never stop the measurement.
        foreach (var precondition in host.Bench.Preflight(request.Kind, request.Target, existing))
        {
            host.Error.WriteLine($"! {BenchText.Precondition(precondition)}");
        }

        // Duration is null for boot, so the running message receives no expected length for that
        // kind.
        host.Error.WriteLine(Text.BenchRunning(BenchText.Kind(request.Kind), BenchText.Phase(request.Phase), Duration(request)));
        BenchRun run;
        try
        {
            // Blocks on the asynchronous run and passes the host's cancellation token, which
            // surfaces as OperationCanceledException.
            run = host.Bench.RunAsync(request, existing, host.Cancellation).GetAwaiter().GetResult();
        }
        catch (UnauthorizedAccessException)
        {
            host.Error.WriteLine("Cette mesure demande les droits administrateur : relance depuis un terminal administrateur.");
            return 3;
        }
        catch (OperationCanceledException)
        {
            host.Error.WriteLine("Mesure annulée : rien n'a été enregistré.");
            return 1;
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or TimeoutException or IOException)
        {
            host.Error.WriteLine("Mesure impossible : " + exception.Message);
            return 1;
        }

        // Only the serialized run goes to stdout in JSON mode; every status line goes to stderr,
        // so stdout stays parseable.
        if (json)
        {
            host.Out.WriteLine(BenchStore.Serialize(run));
        }
        else
        {
            RenderRun(host.Out, run);
        }

        // Storing happens after printing, and the --out export below is attempted whether or not
        // the run was stored.
        Save(host, run);
        if (output is not null)
        {
            File.WriteAllText(output.FullName, BenchStore.Serialize(run));
            host.Error.WriteLine("Mesure exportée : " + output.FullName);
        }

        return 0;
    }

    /// <summary>
    /// Store problems never change the exit code: a missing store, no elevation or a write failure
    /// only produces a message.
    /// </summary>
    private static void Save(CliHost host, BenchRun run)
    {
        if (host.BenchStore is null)
        {
            return;
        }

        // Unelevated runs are still printed and can be exported with --out, but they are not added
        // to the store.
        if (!host.Engine.Elevation.IsElevated)
        {
            host.Error.WriteLine("Mesure non enregistrée : l'enregistrement demande les droits administrateur (utilise --out pour l'exporter).");
            return;
        }

        try
        {
            host.Error.WriteLine("Mesure enregistrée : " + host.BenchStore.Save(run));
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or Core.Engine.JournalUnsafeException)
        {
            host.Error.WriteLine("Mesure non enregistrée : " + exception.Message);
        }
    }

    /// <summary>
    /// Lists the resolved targets before deciding, so even an empty or refused list is shown. An
    /// empty list ends with exit code 2, a non-interactive run without --yes ends with exit code 2,
    /// and a refusal ends with exit code 0.
    /// </summary>
    private static void ConfirmTargets(CliHost host, IReadOnlyList<PingTarget> targets, bool yes)
    {
        host.Error.WriteLine("Cibles du ping (ICMP, 100 paquets de 32 octets par cible, un toutes les 200 ms) :");
        foreach (var target in targets)
        {
            host.Error.WriteLine($"  · {BenchText.Target(target.Name)} ({target.Address})");
        }
        host.Error.WriteLine("Les routeurs peuvent dé-prioriser l'ICMP : le ping de la passerelle est la mesure locale fiable.");

        if (targets.Count == 0)
        {
            host.Error.WriteLine("Aucune cible valide.");
            throw new CliExitException(2);
        }

        if (yes)
        {
            return;
        }

        // When no prompt is possible and --yes is absent, the command fails rather than sending
        // pings unconfirmed.
        if (!host.CanPrompt)
        {
            host.Error.WriteLine("Confirmation impossible hors terminal interactif : ajoute --yes.");
            throw new CliExitException(2);
        }

        host.Error.Write("Envoyer les pings ? [o/N] ");
        // Any answer that CliApp.IsYes rejects, including an empty line, counts as a refusal.
        if (!CliApp.IsYes(host.In.ReadLine()))
        {
            host.Error.WriteLine("Annulé : rien n'a été modifié.");
            throw new CliExitException(0);
        }
    }

    /// <summary>
    /// Lists the stored runs only; --run files are not read here.
    /// </summary>
    private static int List(CliHost host, bool json)
    {
        var runs = Load(host);
        if (json)
        {
            // The runs are wrapped in an object carrying a schema identifier and serialized with
            // the store's JSON settings.
            host.Out.WriteLine(JsonSerializer.Serialize(new { schema = "evrafen.bench-list/1", runs }, BenchStore.Json));
            return 0;
        }

        host.Out.WriteLine(Text.Header("BENCH // MESURES"));
        host.Out.WriteLine();
        if (runs.Count == 0)
        {
            host.Out.WriteLine("Aucune mesure enregistrée.");
            return 0;
        }

        foreach (var run in runs)
        {
            // The first two metrics of each run serve as its one-line summary.
            var key = run.Metrics.Take(2).Select(m => $"{BenchText.Metric(m.Key)} {BenchText.Value(m.Value, m.Unit)}");
            var started = run.StartedAt.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);
            // Fixed-width columns keep rows aligned, and the warning count is appended only when
            // it is nonzero.
            host.Out.WriteLine($"  {started,-17} {BenchText.Kind(run.Kind),-16} {BenchText.Phase(run.Phase),-10} {run.Id}  {string.Join(" · ", key)}{(run.Warnings.Count > 0 ? $"  ! {run.Warnings.Count}" : string.Empty)}");
        }

        return 0;
    }

    /// <summary>
    /// Returns 2 when any --run file is unreadable, because ReadFiles rejects the whole set in that
    /// case.
    /// </summary>
    private static int Compare(CliHost host, FileInfo[] files, bool json)
    {
        var runs = files.Length > 0 ? ReadFiles(host, files) : Load(host);
        if (runs is null)
        {
            return 2;
        }

        // Runs are grouped by kind and target, and each group carries its baseline runs, after
        // runs, comparisons and differences.
        var groups = BenchSeries.Group(runs);
        if (json)
        {
            host.Out.WriteLine(JsonSerializer.Serialize(new
            {
                schema = "evrafen.bench-compare/1",
                groups = groups.Select(group => new
                {
                    kind = group.Kind,
                    target = group.Target,
                    baseline = group.Baseline.Count,
                    after = group.After.Count,
                    comparisons = group.Comparisons,
                    differences = group.Differences,
                }),
            }, BenchStore.Json));
            return 0;
        }

        host.Out.WriteLine(Text.Header("BENCH // AVANT · APRÈS"));
        host.Out.WriteLine("Verdict : au moins 3 mesures de chaque côté, test de Welch (p < 0,05) et écart supérieur au plancher de bruit de la référence.");
        foreach (var group in groups)
        {
            host.Out.WriteLine();
            host.Out.WriteLine($"{BenchText.Kind(group.Kind).ToUpperInvariant()}{(group.Target is null ? string.Empty : $" · {group.Target}")} // {Text.BenchRunCounts(group.Baseline.Count, group.After.Count)}");
            foreach (var difference in group.Differences)
            {
                host.Out.WriteLine($"  ! {BenchText.Precondition(difference)}");
            }

            // A group that lacks either baseline or after runs has no comparisons, so the table is
            // replaced by a hint about --phase.
            if (group.Comparisons.Count == 0)
            {
                host.Out.WriteLine("  Pas de comparaison : il faut des mesures de référence (--phase baseline) et après changement (--phase after).");
                continue;
            }

            foreach (var comparison in group.Comparisons)
            {
                host.Out.WriteLine($"  {BenchText.Metric(comparison.Key),-44} {BenchText.Value(comparison.BaselineMean, comparison.Unit),12} → {BenchText.Value(comparison.AfterMean, comparison.Unit),-12} {BenchText.Percent(comparison.DeltaPercent),9}  {BenchText.Verdict(comparison.Verdict)}");
            }

            // The closing line appears only when no metric in the group has an Improved verdict.
            if (!group.Comparisons.Any(c => c.Verdict == Verdict.Improved))
            {
                host.Out.WriteLine("  Aucun gain mesurable.");
            }
        }

        return 0;
    }

    /// <summary>
    /// Builds the HTML from the runs, the machine profile and the catalog definitions whose ids are
    /// active in the engine journal.
    /// </summary>
    private static int Report(CliHost host, FileInfo output, FileInfo[] files)
    {
        var runs = files.Length > 0 ? ReadFiles(host, files) : Load(host);
        if (runs is null)
        {
            return 2;
        }

        var active = host.Engine.ReadJournal().State.ActiveTweakIds;
        // Catalog entries are kept only when their id is among the journal's active tweak ids.
        var definitions = host.Engine.Catalog.All.Where(t => active.Contains(t.Id));
        var input = ReportInputFactory.Create(CliHost.AppVersion, host.Clock.UtcNow, host.Profile, definitions, runs);
        File.WriteAllText(output.FullName, HtmlReport.Build(input));
        host.Out.WriteLine("Rapport écrit : " + output.FullName);
        return 0;
    }

    /// <summary>
    /// Unreadable store files are skipped with a warning, so listing and comparing continue with
    /// the readable runs.
    /// </summary>
    private static List<BenchRun> Load(CliHost host)
    {
        if (host.BenchStore is null)
        {
            return [];
        }

        var (runs, skipped) = host.BenchStore.Load();
        foreach (var file in skipped)
        {
            host.Error.WriteLine("! Fichier de mesure illisible, ignoré : " + file);
        }

        return runs.ToList();
    }

    /// <summary>
    /// Unlike Load, ReadFiles is all-or-nothing: the first unreadable file aborts the read and
    /// returns null.
    /// </summary>
    private static List<BenchRun>? ReadFiles(CliHost host, FileInfo[] files)
    {
        var result = new List<BenchRun>();
        foreach (var file in files)
        {
            var run = BenchStore.TryRead(file.FullName);
            if (run is null)
            {
                host.Error.WriteLine("Fichier de mesure illisible, ignoré : " + file.FullName);
                return null;
            }

            result.Add(run);
        }

        return result;
    }

    /// <summary>
    /// Prints the metrics, then a section specific to the run's detail type; a detail of any other
    /// type adds nothing after the metrics.
    /// </summary>
    private static void RenderRun(TextWriter o, BenchRun run)
    {
        o.WriteLine(Text.Header($"BENCH // {BenchText.Kind(run.Kind).ToUpperInvariant()} · {BenchText.Phase(run.Phase).ToUpperInvariant()}"));
        o.WriteLine();
        foreach (var metric in run.Metrics)
        {
            o.WriteLine($"  {BenchText.Metric(metric.Key),-44} {BenchText.Value(metric.Value, metric.Unit),12}");
        }

        switch (run.Detail)
        {
            case DpcDetail dpc:
                o.WriteLine();
                o.WriteLine(Text.BenchDpcCounts(dpc.DpcCount, dpc.IsrCount, dpc.Discarded));
                o.WriteLine("Pilotes aux DPC les plus longs :");
                // Only the five entries at the top of TopByMax are printed.
                foreach (var module in dpc.TopByMax.Take(5))
                {
                    o.WriteLine($"  {module.Module,-28} max {BenchText.Value(module.MaxMicroseconds, "µs"),10} · cumul {BenchText.Value(module.TotalMicroseconds, "µs")}");
                }
                break;
            case FramesDetail frames:
                o.WriteLine();
                o.WriteLine(Text.BenchFrameCounts(frames.Frames, frames.Dropped, frames.Bottleneck));
                break;
            case NetworkDetail net:
                o.WriteLine();
                foreach (var result in net.Targets)
                {
                    o.WriteLine($"  {BenchText.Target(result.Name),-12} {result.Address,-16} {result.Received}/{result.Sent}");
                }
                break;
            case BootDetail boot:
                o.WriteLine();
                // Shows the number of boots read together with how many of them are marked
                // Excluded.
                o.WriteLine(Text.BenchBootCounts(boot.Boots.Count, boot.Boots.Count(b => b.Excluded)));
                break;
        }
    }

    /// <summary>
    /// Estimates the expected length of a run for the running message. For the network kind it
    /// allows the default interval plus 5 ms per ping: with 100 pings and 4 targets that is 400
    /// times (interval + 5 ms). Idle uses the CPU sampling time, and boot falls into the default
    /// branch and gets null.
    /// </summary>
    private static TimeSpan? Duration(BenchRequest request) => request.Kind switch
    {
        BenchKind.Dpc or BenchKind.Frames => request.Duration,
        BenchKind.Network => (NetworkBench.DefaultInterval + TimeSpan.FromMilliseconds(5)) * request.Count * request.Targets.Count,
        BenchKind.Idle => Bench.Idle.IdleBench.CpuSample,
        _ => null,
    };
}
