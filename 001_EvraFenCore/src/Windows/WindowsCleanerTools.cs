using EvraFen.Core.Cleaning;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Shell;

namespace EvraFen.Core.Windows;

/// <summary>
/// The privileged cleaner tools on Windows: the DNS cache flush, the recycle bin by
/// SHEmptyRecycleBin, and the component store cleanup.
/// </summary>
public sealed class WindowsCleanerTools : ICleanerTools
{
    // E_UNEXPECTED: the recycle bin is already empty, which is also what the user asked for.
    private const int AlreadyEmpty = unchecked((int)0x8000FFFF);

    /// <summary>
    /// Starts the system ipconfig /flushdns.
    /// </summary>
    /// <returns>whether the process started and exited 0.</returns>
    public bool FlushDns() => SystemToolRunner.Run(SystemTool.FlushDns, CancellationToken.None) == 0;

    /// <summary>
    /// SHEmptyRecycleBin with the prompts suppressed, for all drives.
    /// </summary>
    /// <returns>true when the recycle bin is now empty; an already-empty bin counts as empty.</returns>
    public bool EmptyRecycleBin()
    {
        // The null root path means every drive's bin; the three flags keep the call free of
        // dialogs, progress UI and sound, so it can run unattended.
        HRESULT result = PInvoke.SHEmptyRecycleBin(default, null,
            (uint)(SHEmptyRecycleBinFlags.SHERB_NOCONFIRMATION |
                SHEmptyRecycleBinFlags.SHERB_NOPROGRESSUI | SHEmptyRecycleBinFlags.SHERB_NOSOUND));
        // Any success HRESULT counts, and the already-empty code is accepted so a second run
        // reports success rather than failure.
        return result.Succeeded || result.Value == AlreadyEmpty;
    }

    /// <summary>
    /// Dism /Cleanup-Image /StartComponentCleanup.
    /// </summary>
    /// <param name="cancellation">stop waiting for the process.</param>
    /// <returns>the process exit code.</returns>
    public int CleanupComponentStore(CancellationToken cancellation)
        => SystemToolRunner.Run(SystemTool.ComponentStoreCleanup, cancellation);
}
