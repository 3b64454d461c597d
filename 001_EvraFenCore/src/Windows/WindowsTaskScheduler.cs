/*
 * Reads and sets the enabled flag of a scheduled task given its full path. WithTask connects to
 * the service, opens the folder and then the task, and runs a callback on the task. It releases
 * every COM object it obtained, innermost first. A not-found error at the folder or task step
 * makes it return null, which GetEnabled passes through and SetEnabled turns into an exception.
 */
using System.Runtime.InteropServices;

using EvraFen.Core.Abstractions;

namespace EvraFen.Core.Windows;

// Task Scheduler through its late-bound COM automation object (Schedule.Service).
// A missing folder or task yields null rather than an exception.
public sealed class WindowsTaskScheduler : ITaskScheduler
{
    private const int FileNotFound = unchecked((int)0x80070002);
    private const int PathNotFound = unchecked((int)0x80070003);

    public bool? GetEnabled(string taskPath)
    {
        return WithTask(taskPath, (dynamic task) => (bool)task.Enabled);
    }

    public void SetEnabled(string taskPath, bool enabled)
    {
        var found = WithTask(taskPath, (dynamic task) =>
        {
            task.Enabled = enabled;
            // Returning true lets SetEnabled tell a found task apart from the null that means not
            // found.
            return true;
        });
        if (!found.HasValue)
        {
            throw new InvalidOperationException("Scheduled task not found: " + taskPath);
        }
    }

    private static bool? WithTask(string taskPath, Func<dynamic, bool?> action)
    {
        var separator = taskPath.LastIndexOf('\\');
        // A path with no backslash (-1) or only a leading one (0) maps to the root folder. Both
        // \Agent and Agent give folder \ and task Agent, while \A\B\T gives folder \A\B and task
        // T.
        var folderPath = separator <= 0 ? @"\" : taskPath.Substring(0, separator);
        var taskName = taskPath.Substring(separator + 1);

        dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true)!)!;
        try
        {
            service.Connect();

            dynamic folder;
            try
            {
                folder = service.GetFolder(folderPath);
            }
            catch (Exception ex) when (IsNotFound(ex))
            {
                return null;
            }

            try
            {
                dynamic task;
                try
                {
                    task = folder.GetTask(taskName);
                }
                catch (Exception ex) when (IsNotFound(ex))
                {
                    return null;
                }

                try
                {
                    return action(task);
                }
                finally
                {
                    Marshal.FinalReleaseComObject(task);
                }
            }
            finally
            {
                Marshal.FinalReleaseComObject(folder);
            }
        }
        finally
        {
            Marshal.FinalReleaseComObject(service);
        }
    }

    /// <summary>
    /// Only these two HRESULTs count as absent; any other COM failure propagates to the caller.
    /// </summary>
    private static bool IsNotFound(Exception ex) => ex.HResult is FileNotFound or PathNotFound;
}
