using System.CommandLine;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;

namespace EvraFen.Cli;

/// <summary>
/// `revert` : remet les valeurs exactes notées dans le journal, pour tout, des tweaks ou une
/// catégorie. Sans clé d'accès : annuler reste toujours possible.
/// </summary>
internal static class RevertCommand
{
    public static Command Create(CliHost host)
    {
        var all = new Option<bool>("--all") { Description = Text.AllOption };
        var ids = new Option<string[]>("--id") { Description = Text.IdOption };
        var category = new Option<TweakCategory?>("--category") { Description = Text.CategoryOption };
        var onDrift = new Option<DriftPolicy>("--on-drift") { Description = Text.OnDriftOption, DefaultValueFactory = _ => DriftPolicy.Ask };
        var dryRun = new Option<bool>("--dry-run") { Description = Text.DryRunOption };
        var yes = new Option<bool>("--yes") { Description = Text.YesOption };
        var json = new Option<bool>("--json") { Description = Text.JsonOption };

        var command = new Command("revert", Text.RevertDescription) { all, ids, category, onDrift, dryRun, yes, json };
        command.SetAction(parse => CliApp.Guard(host, () => Run(host,
            new RevertSelection { All = parse.GetValue(all), Ids = parse.GetValue(ids) ?? [], Category = parse.GetValue(category) },
            parse.GetValue(onDrift),
            parse.GetValue(dryRun),
            parse.GetValue(yes),
            parse.GetValue(json))));
        return command;
    }

    private static int Run(CliHost host, RevertSelection selection, DriftPolicy policy, bool dryRun, bool yes, bool json)
    {
        if (!selection.All && selection.Ids.Count == 0 && selection.Category is null)
        {
            host.Error.WriteLine(Text.NeedRevertSelection);
            return ExitCodes.InvalidArguments;
        }

        var service = new RevertService(host.Engine);
        var plan = service.Plan(selection);
        var stops = dryRun || plan.Items.Count == 0;
        // With --json the plan is the document only when nothing is executed; otherwise the report is.
        if (!json)
        {
            Render.RevertPlan(host.Out, plan, dryRun ? "REVERT // SIMULATION" : "REVERT");
            host.Out.WriteLine();
        }
        else if (stops)
        {
            JsonOutput.Write(host.Out, new
            {
                schema = "evrafen.revert-plan/1",
                items = plan.Items.Select(i => new { id = i.Instance.TweakId, actions = i.Actions }),
            });
        }

        if (stops)
        {
            if (!json)
            {
                host.Out.WriteLine(dryRun ? Text.NothingModified : Text.NothingToRevert);
            }

            return ExitCodes.Success;
        }

        CliApp.Confirm(host, yes, $"Annuler {plan.Items.Count} tweak(s) ? [o/N] ", json);
        var report = service.Execute(selection, policy, question => AskRestore(host, question));
        if (json)
        {
            JsonOutput.Write(host.Out, new { schema = "evrafen.revert/1", batchId = report.BatchId, hasFailures = report.HasFailures, tweaks = report.Tweaks });
        }
        else
        {
            Render.Revert(host.Out, report);
        }

        return report.HasFailures ? ExitCodes.PartialFailure : ExitCodes.Success;
    }

    /// <summary>
    /// --on-drift ask: one question per changed value. Without a terminal, or without a yes, the
    /// current value is kept.
    /// </summary>
    private static bool AskRestore(CliHost host, DriftQuestion question)
    {
        if (!host.CanPrompt)
        {
            return false;
        }

        host.Out.Write($"  {question.TweakId} · {question.Target} : origine {question.Original} · écrit par GALROZA {question.Applied} · actuel {question.Current}. Restaurer l'origine ? [o/N] ");
        return CliApp.IsYes(host.In.ReadLine());
    }
}
