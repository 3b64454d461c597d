using System.CommandLine;
using EvraFen.Core.Licensing;

namespace EvraFen.Cli;

/// <summary>
/// La clé d'accès que demandent les commandes qui modifient le système : `license` la montre,
/// `activate` l'active.
/// </summary>
internal static class LicenseCommand
{
    public static Command Create(CliHost host)
    {
        var command = new Command("license", Text.LicenseDescription);
        command.SetAction(_ => CliApp.Guard(host, () =>
        {
            host.Out.WriteLine(host.License() is { } info ? Text.LicenseActive(info) : Text.LicenseMissing);
            return ExitCodes.Success;
        }));
        return command;
    }

    public static Command CreateActivate(CliHost host)
    {
        var key = new Argument<string>("clé") { Description = Text.ActivateKeyArgument };
        var command = new Command("activate", Text.ActivateDescription) { key };
        command.SetAction(parse => CliApp.Guard(host, () => Activate(host, parse.GetValue(key)!)));
        return command;
    }

    /// <summary>One message per licence state; any refusal ends with ExitCodes.Refused.</summary>
    private static int Activate(CliHost host, string key)
    {
        // ARXO- keys are activated online, in the application only.
        if (OnlineActivation.LooksOnline(key))
        {
            host.Error.WriteLine(Text.LicenseOnlineKey);
            return ExitCodes.Refused;
        }

        var check = host.ActivateLicense(key);
        if (check is { State: LicenseState.Valid, Info: { } activated })
        {
            host.Out.WriteLine(Text.LicenseActivated(activated));
            return ExitCodes.Success;
        }

        host.Error.WriteLine(check switch
        {
            { State: LicenseState.Expired } => Text.LicenseExpired(check.Info),
            { State: LicenseState.ActivationClosed, Info: { } info } => Text.LicenseActivationClosed(info),
            { State: LicenseState.NotYetValid, Info: { } info } => Text.LicenseNotYetValid(info),
            { State: LicenseState.TrialUsed } => Text.LicenseTrialUsed,
            _ => Text.LicenseInvalid,
        });
        return ExitCodes.Refused;
    }

    /// <summary>
    /// True with a valid key. Without one (absent or expired) the licence message is written and
    /// the caller refuses with ExitCodes.LicenseRequired, before anything is changed.
    /// </summary>
    public static bool Require(CliHost host)
    {
        if (host.License() is not null)
        {
            return true;
        }

        host.Error.WriteLine(Text.LicenseRequired);
        return false;
    }
}
