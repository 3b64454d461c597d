/*
 * Builds the `debloat` command. It selects the catalog's debloat tweaks at or below the chosen
 * level and has the Planner check them against the system profile and the journal. It then prints
 * either a text listing or one JSON document. With --apply and at least one item to remove, it
 * checks the license and asks for confirmation. Then it runs the plan through TransactionRunner.
 * Exit codes are 0 (done or cancelled), 1 (some item failed), 2 (no way to confirm) and 6 (license
 * refused).
 */
using System.CommandLine;
using EvraFen.Core.Engine;
using EvraFen.Core.Journaling;
using EvraFen.Core.Model;

namespace EvraFen.Cli;

/// <summary>
/// `debloat` : liste les applications préinstallées d'un niveau et, avec --apply, les supprime pour
/// tous les comptes. L'annulation retrouve leur page du Store, jamais une réinstallation.
/// </summary>
internal static class DebloatCommand
{
    public static Command Create(CliHost host)
    {
        var level = new Option<string>("--level")
        {
            Description = "Niveau : light (léger, par défaut), recommended ou full. Chaque niveau inclut les précédents.",
            DefaultValueFactory = _ => "light"
        };
        // Limits the option to these three words, so ParseLevel below only ever sees one of them.
        level.AcceptOnlyFromAmong("light", "recommended", "full");

        var apply = new Option<bool>("--apply")
        { Description = "Supprimer les applications trouvées (droits administrateur, confirmation ou --yes)." };
        var yes = new Option<bool>("--yes") { Description = "Ne pas demander de confirmation (requis hors terminal interactif)." };
        var json = new Option<bool>("--json") { Description = "Sortie JSON (schéma versionné), sans texte additionnel." };

        var command = new Command("debloat", "Debloat : liste les applications préinstallées d'un niveau et, avec --apply, les supprime pour tous les comptes (GALROZA ne les réinstalle pas : l'annulation donne leur page du Microsoft Store).")
        {
            level,
            apply,
            yes,
            json
        };

        command.SetAction(parse => CliApp.Guard(host, () => Run(host,
            ParseLevel(parse.GetValue(level)),
            parse.GetValue(apply),
            parse.GetValue(yes),
            parse.GetValue(json))));
        return command;
    }

    /// <summary>
    /// Any value other than the two named maps to Light, which here covers "light".
    /// </summary>
    private static DebloatLevel ParseLevel(string value) => value switch
    {
        "recommended" => DebloatLevel.Recommended,
        "full" => DebloatLevel.Full,
        _ => DebloatLevel.Light
    };

    private static int Run(CliHost host, DebloatLevel level, bool apply, bool yes, bool json)
    {
        // Elevation is checked before anything is listed, so --apply without admin rights prints
        // nothing, even when there would be nothing to remove.
        if (apply && !host.Engine.Elevation.IsElevated)
        {
            throw new NotElevatedException();
        }

        // Relies on the enum's order: with --level recommended, both Light and Recommended items
        // are candidates, but Full items are not.
        var candidates = host.Engine.Catalog.All.Where(t => t.IsDebloat && t.DebloatLevel <= level).ToList();
        var journal = host.Engine.ReadJournal().Item2;
        var plan = new Planner(host.Engine).Plan(candidates, host.Profile, journal);

        // Only the count of this list decides whether removal happens; the whole plan is what gets
        // passed to Execute later.
        var toRemove = plan.ToApply.ToList();

        // With --json, a run that goes on to remove apps prints only the batch report, so stdout
        // holds a single JSON document.
        if (json && (!apply || toRemove.Count == 0))
        {
            JsonOutput.Write(host.Out, new
            {
                schemaVersion = "evrafen.debloat/1",
                level,
                items = plan.Tweaks.Select(t => new
                {
                    id = t.Definition.Id,
                    level = t.Definition.DebloatLevel,
                    kind = t.Kind,
                    reason = t.Reason,
                    actions = t.Actions
                })
            });
        }
        else if (!json)
        {
            Render(host.Out, plan, level);
        }

        // A listing-only run, or one with nothing to remove, ends here before the license check,
        // so read-only use needs no license.
        if (!apply || toRemove.Count == 0)
        {
            return 0;
        }

        // By this point the listing has already been printed, so a refused license still leaves
        // that output on stdout.
        if (!LicenseCommand.Require(host))
        {
            return 6;
        }

        if (!yes && !host.CanPrompt)
        {
            host.Error.WriteLine("Confirmation impossible hors terminal interactif : ajoute --yes.");
            return 2;
        }

        if (!yes)
        {
            // In JSON mode the question goes to stderr, which keeps stdout limited to the final
            // batch report.
            var prompt = json ? host.Error : host.Out;
            prompt.Write(Text.DebloatConfirm(toRemove.Count));
            // Any answer that CliApp.IsYes rejects cancels the run, still with exit code 0.
            if (!CliApp.IsYes(host.In.ReadLine()))
            {
                prompt.WriteLine("Annulé : rien n'a été modifié.");
                return 0;
            }
        }

        var report = new TransactionRunner(host.Engine).Execute(plan);
        if (json)
        {
            JsonOutput.Write(host.Out, JsonOutput.Batch(report));
        }
        else
        {
            EvraFen.Cli.Render.Batch(host.Out, report);
        }

        // Returns 1 if any single removal failed, even when the others succeeded.
        return report.HasFailures ? 1 : 0;
    }

    private static void Render(TextWriter o, BatchPlan plan, DebloatLevel level)
    {
        o.WriteLine(Text.Header("DEBLOAT // " + Text.DebloatLevel(level) + " (lecture seule sans --apply)"));
        o.WriteLine();
        // Items are sorted by level, so lighter items come first.
        foreach (var tweak in plan.Tweaks.Where(t => t.WillApply).OrderBy(t => t.Definition.DebloatLevel))
        {
            o.WriteLine($"  ● {tweak.Definition.Id,-30} {Text.DebloatLevel(tweak.Definition.DebloatLevel)} · {tweak.Definition.Name}");
        }

        // Items already removed or absent on this machine are listed after, marked with a hollow
        // bullet and their reason.
        foreach (var tweak in plan.Tweaks.Where(t => t.Kind is PertinenceKind.AlreadyApplied or PertinenceKind.NotPertinent))
        {
            o.WriteLine($"  ○ {tweak.Definition.Id,-30} {Text.Reason(tweak.Reason)}");
        }

        // Items of kind NotPertinent (absent) are counted on their own here; the note printed afterwards says
        // OneDrive is never removed automatically.
        var onedrive = plan.Tweaks.Count(t => t.Kind == PertinenceKind.NotPertinent);
        o.WriteLine();
        o.WriteLine(Text.DebloatSummary(plan.Tweaks.Count, plan.ToApply.Count(), onedrive));
        o.WriteLine("OneDrive n'est jamais supprimé automatiquement : certains fichiers peuvent n'exister qu'en ligne. Vérifie-les, puis désinstalle-le toi-même (Paramètres > Applications).");
    }
}
