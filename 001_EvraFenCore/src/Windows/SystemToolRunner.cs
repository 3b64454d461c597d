using System.Diagnostics;

namespace EvraFen.Core.Windows;

/// <summary>
/// The native executables behind the two cleaner tools that are not in-process API calls, run
/// directly. The enum is closed: a profile cannot route anything that is not one of these, so no
/// profile text becomes an executable, an argument or a path.
/// </summary>
public static class SystemToolRunner
{
    /// <summary>
    /// The file and full argument list for a tool.
    /// </summary>
    /// <param name="tool">the tool to resolve.</param>
    public static (string FileName, string Arguments) CommandLine(SystemTool tool) => tool switch
    {
        SystemTool.FlushDns => (Path.Combine(Environment.SystemDirectory, "ipconfig.exe"), "/flushdns"),
        SystemTool.ComponentStoreCleanup => (Path.Combine(Environment.SystemDirectory, "Dism.exe"),
            "/Online /Cleanup-Image /StartComponentCleanup /NoRestart"),
        _ => throw new ArgumentOutOfRangeException(nameof(tool)),
    };

    /// <summary>
    /// Starts the system tool and waits for it.
    /// </summary>
    /// <param name="tool">the tool to run.</param>
    /// <param name="cancellation">stop waiting for the process.</param>
    /// <returns>the process exit code.</returns>
    public static int Run(SystemTool tool, CancellationToken cancellation)
    {
        (string fileName, string arguments) = CommandLine(tool);
        // Without the shell, the file name is taken as the executable itself and is not looked up
        // through file associations; no console window is shown for the tool.
        var startInfo = new ProcessStartInfo(fileName, arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using (Process process = Process.Start(startInfo)
            ?? throw new InvalidOperationException($"{fileName} did not start."))
        {
            // Cancellation ends only the wait, which then throws; the process itself keeps running
            // and is disposed without being killed.
            process.WaitForExitAsync(cancellation).GetAwaiter().GetResult();
            // Read only after the wait completes, because the exit code is not available while the
            // process still runs.
            return process.ExitCode;
        }
    }
}
