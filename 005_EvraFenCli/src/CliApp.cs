using System.CommandLine;
using EvraFen.Core.Engine;

namespace EvraFen.Cli;

/// <summary>
/// La racine de <c>evrafen-cli</c> : l'arbre des commandes, les codes de sortie des refus du moteur
/// et la réponse oui des confirmations.
/// </summary>
internal static class CliApp
{
    /// <summary>
    /// Parses and runs one command line. A parse error (unknown option, bad value, missing command)
    /// is written to the error stream and ends with ExitCodes.InvalidArguments before any command
    /// runs; otherwise the command's own exit code is returned.
    /// </summary>
    public static int Run(string[] args, CliHost host)
    {
        var root = new RootCommand(Text.RootDescription)
        {
            AuditCommand.Create(host),
            ApplyCommand.Create(host),
            RevertCommand.Create(host),
            DetoxCommand.Create(host),
            HardwareCommand.Create(host),
            LicenseCommand.CreateActivate(host),
            LicenseCommand.Create(host),
            BaselineCommand.Create(host),
            BenchCommands.CreateBench(host),
            BenchCommands.CreateReport(host),
            DebloatCommand.Create(host),
            SessionCommand.Create(host),
        };

        var parse = root.Parse(args);
        if (parse.Errors.Count > 0)
        {
            foreach (var problem in parse.Errors)
            {
                host.Error.WriteLine(problem.Message);
            }

            return ExitCodes.InvalidArguments;
        }

        return parse.Invoke(new InvocationConfiguration { Output = host.Out, Error = host.Error });
    }

    /// <summary>
    /// Runs a command's work and turns the engine's refusals into their message and exit code;
    /// a CliExitException ends with the code its thrower chose. Any other error is not caught here.
    /// </summary>
    public static int Guard(CliHost host, Func<int> run)
    {
        try
        {
            return run();
        }
        catch (CliExitException exit)
        {
            return exit.ExitCode;
        }
        catch (NotElevatedException)
        {
            host.Error.WriteLine(Text.NotElevated);
            return ExitCodes.NotElevated;
        }
        catch (EngineLockedException)
        {
            host.Error.WriteLine(Text.EngineLocked);
            return ExitCodes.EngineLocked;
        }
        catch (WriteNotAllowedException denied)
        {
            host.Error.WriteLine(Text.WriteDenied(denied.Decision));
            return ExitCodes.Refused;
        }
        catch (RestorePointRequiredException missing)
        {
            host.Error.WriteLine(Text.RestorePointMissing(missing.Status));
            return ExitCodes.Refused;
        }
        catch (GalrozaEngineException refused)
        {
            host.Error.WriteLine(refused.Message);
            return ExitCodes.Refused;
        }
    }

    /// <summary>
    /// Returns with --yes or a yes typed at the prompt. Without --yes and without a terminal the run
    /// ends with Text.NeedYes and ExitCodes.InvalidArguments; a no ends it with Text.Cancelled and
    /// exit 0. Either way nothing has been changed.
    /// </summary>
    public static void Confirm(CliHost host, bool yes, string question, bool json = false)
    {
        if (yes)
        {
            return;
        }

        if (!host.CanPrompt)
        {
            host.Error.WriteLine(Text.NeedYes);
            throw new CliExitException(ExitCodes.InvalidArguments);
        }

        // With --json the question goes to stderr, so stdout holds only the JSON document.
        var prompt = json ? host.Error : host.Out;
        prompt.Write(question);
        if (!IsYes(host.In.ReadLine()))
        {
            prompt.WriteLine(Text.Cancelled);
            throw new CliExitException(ExitCodes.Success);
        }
    }

    /// <summary>
    /// Runs the whole plan and prints its report, as text or JSON. Exit code
    /// ExitCodes.PartialFailure as soon as one tweak failed, even when the others succeeded.
    /// </summary>
    public static int Execute(CliHost host, BatchPlan plan, bool json)
    {
        var report = new TransactionRunner(host.Engine).Execute(plan);
        if (json)
        {
            JsonOutput.Write(host.Out, JsonOutput.Batch(report));
        }
        else
        {
            Render.Batch(host.Out, report);
        }

        return report.HasFailures ? ExitCodes.PartialFailure : ExitCodes.Success;
    }

    /// <summary>
    /// Only Text.ConfirmYes counts as yes, ignoring case and surrounding spaces; anything else,
    /// end of input included, is no.
    /// </summary>
    public static bool IsYes(string? answer) =>
        string.Equals(answer?.Trim(), Text.ConfirmYes, StringComparison.OrdinalIgnoreCase);
}
