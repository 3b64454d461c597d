using System.Diagnostics;
using System.IO;
using EvraFen.Core.Model;

namespace EvraFen.App.Services;

/// <summary>Hands a player off to where they play. A validated page or launch target is passed to explorer.exe as one
/// quoted argument; explorer exits while the page or game keeps running, and it is not waited on.</summary>
public static class LinkOpener
{
    public static void Open(string link)
    {
        if (!SafeUri.TryValidate(link, out var uri))
            throw new ArgumentException($"Refused link: {link}", nameof(link));
        // Quoted, so the target stays one argument however many spaces it carries.
        Shell($"\"{uri.AbsoluteUri}\"");
    }

    public static void Launch(GameLaunch launch)
    {
        if (!SafeUri.TryValidateLaunch(launch, out var target))
            throw new ArgumentException($"Refused launch: {launch.Target}", nameof(launch));
        // The quoted target is the one TryValidateLaunch returned, not launch.Target as given.
        Shell($"\"{target}\"");
    }

    private static void Shell(string argument)
    {
        // explorer.exe is named by full path under the Windows folder, so a program of the same
        // name elsewhere on PATH is never picked.
        var info = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), argument)
        {
            UseShellExecute = false,
        };
        using var _ = Process.Start(info); // Not waited for: the default app owns the page or game from here.
    }
}
