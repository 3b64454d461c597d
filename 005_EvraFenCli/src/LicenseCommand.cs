namespace EvraFen.Cli;

/// <summary>
/// La clé d'accès que demandent les commandes qui modifient le système.
/// </summary>
internal static class LicenseCommand
{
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
