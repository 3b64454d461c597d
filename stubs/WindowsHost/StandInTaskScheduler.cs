// Stand-in for the Windows task scheduler: each scheduled task's path and enabled flag are kept in
// tasks.json of the stand-in folder.
using EvraFen.Core.Abstractions;

namespace EvraFen.WindowsHost;

/// <summary>
/// A task exists once stored; enabling or disabling a missing task fails as the scheduler does.
/// </summary>
public sealed class StandInTaskScheduler(StandInFolder folder) : ITaskScheduler
{
    private const string File = "tasks.json";

    public bool? GetEnabled(string taskPath) =>
        folder.ReadMap<bool>(File).TryGetValue(taskPath, out var enabled) ? enabled : null;

    public void SetEnabled(string taskPath, bool enabled)
    {
        var tasks = folder.ReadMap<bool>(File);
        if (!tasks.ContainsKey(taskPath))
        {
            throw new InvalidOperationException("Scheduled task not found: " + taskPath);
        }

        tasks[taskPath] = enabled;
        folder.Write(File, tasks);
    }
}
