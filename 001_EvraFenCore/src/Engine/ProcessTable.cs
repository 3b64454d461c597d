/*
 * The process table behind the task manager: one sample per process, and ending one process only
 * while it is still the one sampled (same id and creation time). ProcessKind is the bucket a row
 * falls in; EndRefusal says why a row may not be ended.
 */
using EvraFen.Core.Model;

namespace EvraFen.Core.Abstractions
{
    /// <summary>Lists processes and ends one.</summary>
    public interface IProcessTable
    {
        IReadOnlyList<ProcessSample> Sample();

        /// <summary>Ends the process only if <paramref name="id"/> still carries <paramref name="createTime"/>.</summary>
        ProcessEndOutcome End(uint id, long createTime);
    }
}

namespace EvraFen.Core.Model
{
    /// <summary>One process at one sampling.</summary>
    /// <param name="CpuTime">User plus kernel time, in 100 ns ticks.</param>
    /// <param name="CreateTime">Creation time (FILETIME ticks); with the id it names one process.</param>
    public sealed record ProcessSample(
        uint Id,
        uint ParentId,
        string Name,
        uint SessionId,
        uint Threads,
        uint Handles,
        ulong PrivateWorkingSetBytes,
        long CpuTime,
        long CreateTime);

    public enum ProcessKind
    {
        App,
        Game,
        Windows,
        AntiCheat,
        /// <summary>This tool itself.</summary>
        Galroza,
    }

    /// <summary>Why a process group may not be ended; None when it may.</summary>
    public enum EndRefusal
    {
        None,
        /// <summary>A session game is running: nothing is ended meanwhile.</summary>
        GameRunning,
        Windows,
        AntiCheat,
        Game,
        Galroza,
    }

    public enum ProcessEndOutcome
    {
        Ended,
        /// <summary>Already exited, or the id now names another process.</summary>
        Gone,
        AccessDenied,
        Failed,
    }
}
