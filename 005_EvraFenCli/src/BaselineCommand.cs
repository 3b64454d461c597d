/*
 * Defines the baseline command, whose capture subcommand reads the engine state through
 * BaselineService, writes it as JSON to the required --out file, and prints the entry count and
 * how many entries carry a problem.
 */
using System.CommandLine;
using EvraFen.Core.Engine;

namespace EvraFen.Cli;

/// <summary>La commande <c>evrafen baseline capture</c> : la référence d'un Windows propre (TESTING.md §3.1).</summary>
internal static class BaselineCommand
{
    public static Command Create(CliHost host)
    {
        var output = new Option<FileInfo>("--out")
        {
            Description = "Fichier JSON à écrire, par exemple baseline-26100.json.",
            Required = true,
        };

        var capture = new Command("capture", "Lit l'état exact de chaque cible du catalogue et l'écrit dans un fichier JSON (lecture seule).")
        {
            output,
        };

        // The null-forgiving operator relies on --out being Required, so the action only runs with
        // a file.
        capture.SetAction(parse => CliApp.Guard(host, () => Capture(host, parse.GetValue(output)!)));

        var command = new Command("baseline", "Référence d'un Windows propre (à lancer dans la VM de test, TESTING.md §3.1).")
        {
            capture,
        };

        return command;
    }

    private static int Capture(CliHost host, FileInfo output)
    {
        var baseline = BaselineService.Capture(host.Engine);
        File.WriteAllText(output.FullName, BaselineService.Serialize(baseline));

        var unreadable = baseline.Entries.Count(e => e.Problem is not null);
        host.Out.WriteLine(Text.BaselineWritten(output.FullName, baseline.Entries.Count, unreadable));

        // Unreadable entries do not change the exit code; they are only counted.
        return 0;
    }
}
