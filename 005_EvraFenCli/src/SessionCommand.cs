/*
 * Defines the read-only "session" command, alias "modulox", which reports the session settings,
 * the planned state of the "session.agent" tweak, whether the agent runs in this session, and free
 * memory. Run gathers all values first and then writes either one JSON object or aligned text,
 * returning 0 on both paths. The agent task's state is obtained by running the Planner on that
 * single definition against the current journal state and the host profile.
 */
using System.CommandLine;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Engine;
using EvraFen.Core.Journaling;
using EvraFen.Core.Model;
using EvraFen.Texts;

namespace EvraFen.Cli;

/// <summary>
/// MODULOX : état du volet Session — réglages, tâche de l'agent, agent en cours, mémoire libre.
/// Lecture seule.
/// </summary>
internal static class SessionCommand
{
    /// <summary>
    /// 2^20 bytes, used to turn byte counts into whole megabytes.
    /// </summary>
    private const ulong Megabyte = 1_048_576;

    public static Command Create(CliHost host)
    {
        Option<bool> json = new("--json") { Description = "Sortie JSON (schéma versionné), sans texte additionnel." };

        Command command = new("session", "MODULOX : réglages, tâche de l'agent à l'ouverture de session, agent en cours, mémoire libre (lecture seule).");
        command.Add(json);
        command.Aliases.Add("modulox");
        // The JSON flag is read at invocation, and Run executes inside CliApp.Guard.
        command.SetAction(parse => CliApp.Guard(host, () => Run(host, parse.GetValue(json))));
        return command;
    }

    private static int Run(CliHost host, bool json)
    {
        ITweakLookup catalog = host.Engine.Catalog;
        // Without a session store, the defaults and an empty issue list are used, so the output
        // still renders.
        var (settings, problems) = host.SessionStore?.Load(catalog) ?? (GameSessionSettings.Default, Array.Empty<SessionSettingsIssue>());
        TweakDefinition? taskDefinition = catalog.Find("session.agent");
        JournalState state = host.Engine.ReadJournal().State;
        // One definition goes in, so Tweaks[0] is its plan. If the catalog lacks "session.agent",
        // the task stays null, which shows "illisible" in text and null autostart in JSON.
        PlannedTweak? task = taskDefinition is null ? null
            : new Planner(host.Engine).Plan(new[] { taskDefinition }, host.Profile, state).Tweaks[0];
        bool running = host.AgentRunning();
        // FreeBytes can return null, and both output paths handle that case.
        ulong? free = host.Engine.Services.MemoryLists.FreeBytes();

        if (json)
        {
            // Dividing a null ulong? gives null. Integer division truncates, so 1_572_864 bytes
            // gives 1.
            JsonOutput.Write(host.Out, new
            {
                schema = "evrafen.session/1",
                settings = new { settings.Games, settings.PurgeStandby, settings.PurgeThresholdMb, settings.PurgeIntervalMinutes, settings.PauseTweaks },
                settingsProblems = problems.Select(i => new { problem = i.Code, value = i.Value }),
                autostart = task is null ? null : new { task.Kind, task.Reason },
                agentRunning = running,
                freeMemoryMb = free / Megabyte,
            });
            return 0;
        }

        TextWriter o = host.Out;
        o.WriteLine(Text.Header("MODULOX (lecture seule)"));
        o.WriteLine();
        o.WriteLine($"  {"Tâche de l'agent (ouverture de session)",-40} {LogonTask(task)}");
        o.WriteLine($"  {"Agent en cours dans cette session",-40} {(running ? "oui" : "non")}");
        o.WriteLine($"  {"Jeux surveillés",-40} {(settings.Games.Count == 0 ? "aucun" : string.Join(", ", settings.Games))}");
        o.WriteLine($"  {"Purge de la standby list",-40} {(settings.PurgeStandby ? Text.SessionPurgeRule(settings.PurgeThresholdMb, settings.PurgeIntervalMinutes) : "désactivée")}");
        o.WriteLine($"  {"Tâches en pause pendant un jeu",-40} {(settings.PauseTweaks.Count == 0 ? "aucun" : string.Join(", ", settings.PauseTweaks))}");
        // The megabyte count is grouped by the current culture's thousands separator with no
        // decimals.
        o.WriteLine($"  {"Mémoire libre (listes free et zero)",-40} {(free is null ? "illisible" : (free.Value / Megabyte).ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " Mo")}");
        foreach (SessionSettingsIssue issue in problems)
        {
            o.WriteLine("  ! " + DomainText.SessionIssue(issue));
        }

        o.WriteLine();
        o.WriteLine("Les réglages se modifient dans l'application (page MODULOX). La tâche de l'agent s'installe et s'annule comme un tweak, journalisée.");
        return 0;
    }

    /// <summary>
    /// Pertinent means the task is not yet installed, and both "already" kinds count as installed.
    /// Any other kind shows its reason text, which assumes the planner set a Reason for those
    /// kinds.
    /// </summary>
    private static string LogonTask(PlannedTweak? task) => task?.Kind switch
    {
        PertinenceKind.Pertinent => "absente (apply --id session.agent pour l'installer)",
        PertinenceKind.AlreadyOptimal or PertinenceKind.AlreadyApplied => "installée",
        null => "illisible",
        _ => DomainText.Reason(task.Reason!),
    };
}
