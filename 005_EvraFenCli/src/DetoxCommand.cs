using System.CommandLine;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;

namespace EvraFen.Cli;

/// <summary>
/// `detox` : liste les réglages nuisibles laissés par d'autres optimiseurs, avec leur sévérité, et,
/// avec --apply, remet les valeurs par défaut documentées comme `debloat --apply`.
/// </summary>
internal static class DetoxCommand
{
    public static Command Create(CliHost host)
    {
        var apply = new Option<bool>("--apply") { Description = Text.DetoxApplyOption };
        var harmless = new Option<bool>("--harmless") { Description = Text.DetoxHarmlessOption };
        var yes = new Option<bool>("--yes") { Description = Text.YesOption };
        var json = new Option<bool>("--json") { Description = Text.JsonOption };

        var command = new Command("detox", Text.DetoxDescription) { apply, harmless, yes, json };
        command.SetAction(parse => CliApp.Guard(host, () => Run(host,
            parse.GetValue(apply),
            parse.GetValue(harmless),
            parse.GetValue(yes),
            parse.GetValue(json))));
        return command;
    }

    private static int Run(CliHost host, bool apply, bool harmless, bool yes, bool json)
    {
        // Elevation is checked before any listing, as for debloat.
        if (apply && !host.Engine.Elevation.IsElevated)
        {
            throw new NotElevatedException();
        }

        // Harmless placebos (severity Useless) are checked only with --harmless.
        var checks = host.Engine.Catalog.All.Where(t => t.IsDetox && (harmless || t.Severity != DetoxSeverity.Useless));
        var plan = new Planner(host.Engine).Plan(checks, host.Profile, host.Engine.ReadJournal().State);
        var toFix = plan.ToApply.OrderBy(t => t.Definition.Severity).ToList();

        // With --json the list is the document only when nothing is executed; otherwise the batch is.
        if (json && (!apply || toFix.Count == 0))
        {
            JsonOutput.Write(host.Out, new
            {
                schema = "evrafen.detox/1",
                items = plan.Tweaks.Select(t => new { id = t.Definition.Id, severity = t.Definition.Severity, kind = t.Kind, reason = t.Reason }),
            });
        }
        else if (!json)
        {
            host.Out.WriteLine(Text.Header("DETOX (lecture seule sans --apply)"));
            host.Out.WriteLine();
            host.Out.WriteLine(Text.DetoxToFix);
            foreach (var tweak in toFix)
            {
                host.Out.WriteLine($"  ● [{Text.Severity(tweak.Definition.Severity)}] {tweak.Definition.Id,-30} {tweak.Definition.Name}");
            }

            host.Out.WriteLine();
            host.Out.WriteLine(Text.DetoxSummary(plan.Tweaks.Count, toFix.Count, plan.Tweaks.Count - toFix.Count));
        }

        // A list-only run, or one with nothing to fix, needs no key.
        if (!apply || toFix.Count == 0)
        {
            return ExitCodes.Success;
        }

        if (!LicenseCommand.Require(host))
        {
            return ExitCodes.LicenseRequired;
        }

        CliApp.Confirm(host, yes, Text.DetoxConfirm(toFix.Count), json);
        return CliApp.Execute(host, plan, json);
    }
}
