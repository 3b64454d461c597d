using System.CommandLine;

namespace EvraFen.Cli;

/// <summary>`hardware dump` : la détection matérielle en JSON, vers un fichier ou la sortie standard.</summary>
internal static class HardwareCommand
{
    public static Command Create(CliHost host)
    {
        var output = new Option<FileInfo?>("--out") { Description = Text.HwDumpOutOption };
        var dump = new Command("dump", Text.HwDumpDescription) { output };
        dump.SetAction(parse => CliApp.Guard(host, () => Dump(host, parse.GetValue(output))));
        return new Command("hardware", "Détection matérielle (lecture seule).") { dump };
    }

    private static int Dump(CliHost host, FileInfo? output)
    {
        if (host.HardwareDump is null)
        {
            host.Error.WriteLine(Text.HwDumpUnavailable);
            return ExitCodes.PartialFailure;
        }

        var json = host.HardwareDump();
        if (output is null)
        {
            host.Out.WriteLine(json);
            return ExitCodes.Success;
        }

        // An existing file at this path is overwritten.
        File.WriteAllText(output.FullName, json);
        host.Out.WriteLine(Text.HwDumpWritten + " " + output.FullName);
        return ExitCodes.Success;
    }
}
