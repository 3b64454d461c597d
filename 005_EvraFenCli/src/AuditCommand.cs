using System.CommandLine;
using EvraFen.Core.Engine;

namespace EvraFen.Cli;

/// <summary>
/// `audit` : l'analyse en lecture seule (système, journal, tweaks appliqués, dérives, catalogue).
/// </summary>
internal static class AuditCommand
{
    public static Command Create(CliHost host)
    {
        var json = new Option<bool>("--json") { Description = Text.JsonOption };
        var command = new Command("audit", Text.AuditDescription) { json };
        command.SetAction(parse => CliApp.Guard(host, () => Run(host, parse.GetValue(json))));
        return command;
    }

    private static int Run(CliHost host, bool json)
    {
        var report = new AuditService(host.Engine).Run(host.Profile, host.InspectDataDirectory());
        if (json)
        {
            JsonOutput.Write(host.Out, new
            {
                schema = "evrafen.audit/1",
                report.Os,
                report.Elevated,
                report.Journal,
                active = report.Active.Select(i => i.TweakId),
                incomplete = report.Incomplete.Select(i => i.TweakId),
                report.Drift,
                report.Notices,
                report.Findings,
                catalog = JsonOutput.Plan(report.Catalog),
            });
        }
        else
        {
            Render.Audit(host.Out, report);
        }

        // Drift, interrupted transactions and a damaged or unsafe journal (their notices) and the
        // machine's warnings need attention; the Windows version and the session's rights are
        // information only.
        var attention = report.Notices.Any(n => n.Code is not (AuditNoticeCode.Windows10EndOfSupport
                or AuditNoticeCode.InsiderBuild or AuditNoticeCode.NotElevated))
            || report.Findings.Any(f => f.Level == FindingLevel.Warning && f.Code != FindingCode.Windows10EndOfSupport);
        return attention ? ExitCodes.AttentionNeeded : ExitCodes.Success;
    }
}
