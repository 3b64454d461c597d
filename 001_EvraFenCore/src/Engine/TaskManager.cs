/*
 * Samples a process table to build a task-manager view and to end processes group by group.
 * Refresh turns each process's CPU time into a percentage by comparing it with the snapshot kept
 * from the previous call, groups processes by image name, and tags each group with a kind, a
 * refusal reason and a heavy flag. End samples again, applies the same rules to the live
 * processes, and ends only the instances that still match the group. Classify and Refusal serve
 * both paths, so a group is refused for the same reasons in the view and when ended.
 */
using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;
using EvraFen.Shared.Guardrails;

namespace EvraFen.Core.Engine;

public sealed class TaskManager
{
    public const string EndId = "tools.process.end";
    public const double HeavyCpuPercent = 10;
    /// <summary>
    /// One GiB. An App group whose combined private working set reaches this, or whose CPU reaches
    /// HeavyCpuPercent, is flagged as heavy.
    /// </summary>
    public const ulong HeavyMemoryBytes = 1UL << 30;

    private static readonly HashSet<string> GalrozaImages = new(StringComparer.OrdinalIgnoreCase)
    {
        "EvraFen.exe",
        "evrafen-cli.exe",
    };

    private readonly IProcessTable _table;
    private readonly Func<DateTimeOffset> _now;
    private readonly int _logicalProcessors;

    public TaskManager(IProcessTable table, Func<DateTimeOffset> now, int logicalProcessors)
    {
        _table = table;
        _now = now;
        _logicalProcessors = logicalProcessors;
    }

    /// <summary>
    /// CPU time per process from the previous Refresh, keyed by id and creation time so a reused id
    /// never inherits another process's time. Null until the first call.
    /// </summary>
    private Dictionary<(uint Pid, long CreateTime), long>? _previous;
    private DateTimeOffset _previousAt;

    public TaskManagerView Refresh(TaskManagerContext context)
    {
        var now = _now();
        var samples = _table.Sample();
        // Wall-clock ticks since the last call multiplied by processor count. With 4 processors, a
        // process whose CpuTime grew by a quarter of elapsed scores 25. Zero on the first call.
        var elapsed = _previous is null ? 0 : (now - _previousAt).Ticks * (double)Math.Max(1, _logicalProcessors);

        double CpuPercent(ProcessSample p)
        {
            // Processes new since the last snapshot score 0, and so does every process on the
            // first call.
            if (!(elapsed > 0) || !_previous!.TryGetValue((p.Id, p.CreateTime), out var before)) return 0;
            return Math.Clamp((p.CpuTime - before) / elapsed * 100, 0, 100);
        }

        var system = samples.FirstOrDefault(p => p.Id == 0);
        // The id 0 entry's share is treated as idle, so 80 idle gives 20 busy. Null on the first
        // call or when that entry is absent.
        double? systemCpu = elapsed <= 0 || system is null ? null : Math.Clamp(100 - CpuPercent(system), 0, 100);
        bool gameRunning = samples.Any(p => context.SessionGames.Contains(p.Name));
        var groups = samples
            .Where(p => p.Id != 0)
            .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                var instances = g.ToList();
                var kind = Classify(instances, context);
                var cpu = instances.Sum(CpuPercent);
                var memory = (ulong)instances.Sum(p => (double)p.PrivateWorkingSetBytes);
                return new ProcessGroup(g.Key, instances, Math.Min(100, cpu), memory, kind, Refusal(instances, kind, gameRunning),
                    kind == ProcessKind.App && (cpu >= HeavyCpuPercent || memory >= HeavyMemoryBytes));
            })
            .OrderByDescending(g => g.CpuPercent)
            .ThenByDescending(g => g.MemoryBytes)
            .ToList();
        // Replaced only after the groups are built, because CpuPercent reads the old snapshot.
        _previous = samples.ToDictionary(p => (p.Id, p.CreateTime), p => p.CpuTime);
        _previousAt = now;
        // The process count leaves out the id 0 entry. Uptime comes from milliseconds since system
        // start.
        return new TaskManagerView(now, systemCpu, samples.Count - (system is null ? 0 : 1),
            samples.Sum(p => (int)p.Threads), samples.Sum(p => (int)p.Handles),
            TimeSpan.FromMilliseconds(Environment.TickCount64), groups, gameRunning);
    }

    public ProcessEndReport End(EngineContext engine, ProcessGroup group, TaskManagerContext context)
    {
        var samples = _table.Sample();
        // Refuse to end anything while a session game is running; enforced here, not only in the UI.
        if (samples.Any(p => context.SessionGames.Contains(p.Name)))
            return ProcessEndReport.Refused(group.Name, EndRefusal.GameRunning);

        // Targets only live processes whose id and creation time match an instance in the group,
        // so a process that exited and had its id reused is left alone.
        var targets = samples.Where(p => string.Equals(p.Name, group.Name, StringComparison.OrdinalIgnoreCase)
            && group.Instances.Any(i => i.Id == p.Id && i.CreateTime == p.CreateTime)).ToList();
        var kind = Classify(targets, context);
        // The running-game check was already done above, so false is passed here.
        var refusal = Refusal(targets, kind, false);
        if (refusal != EndRefusal.None) return ProcessEndReport.Refused(group.Name, refusal);
        engine.EnsureCanWrite([EndId]);

        // Instances missing from the fresh sample count as already gone.
        int ended = 0, gone = group.Instances.Count - targets.Count, denied = 0, failed = 0;
        foreach (var target in targets)
        {
            switch (_table.End(target.Id, target.CreateTime))
            {
                case ProcessEndOutcome.Ended: ended++; break;
                case ProcessEndOutcome.Gone: gone++; break;
                case ProcessEndOutcome.AccessDenied: denied++; break;
                default: failed++; break;
            }
        }
        return new ProcessEndReport(group.Name, ended, gone, denied, failed, EndRefusal.None);
    }

    public static ProcessKind Classify(IReadOnlyList<ProcessSample> instances, TaskManagerContext context)
    {
        var name = instances.Count > 0 ? instances[0].Name : string.Empty;
        // The own process id or a listed image wins before any guardrail check. An empty list
        // falls through with an empty name.
        if (instances.Any(p => p.Id == context.OwnProcessId) || GalrozaImages.Contains(name)) return ProcessKind.Galroza;
        foreach (var sample in instances)
        {
            var verdict = GuardrailRules.Evaluate(new GuardRequest(GuardTargetKind.ProcessEnd, sample.Name)
            { Value = sample.SessionId.ToString(System.Globalization.CultureInfo.InvariantCulture) });
            // The first denied instance decides the kind: rule GR-PROC-03 marks the group Windows,
            // and any other denying rule marks it AntiCheat.
            if (!verdict.Allowed) return verdict.RuleId == "GR-PROC-03" ? ProcessKind.Windows : ProcessKind.AntiCheat;
        }
        if (context.GameExecutables.Contains(name)) return ProcessKind.Game;
        return ProcessKind.App;
    }

    private static EndRefusal Refusal(IReadOnlyList<ProcessSample> instances, ProcessKind kind, bool gameRunning)
    {
        // An empty group has nothing to refuse. Only App groups are refused for a running game;
        // every other kind keeps its own reason.
        if (instances.Count == 0) return EndRefusal.None;
        return kind switch
        {
            ProcessKind.Windows => EndRefusal.Windows,
            ProcessKind.AntiCheat => EndRefusal.AntiCheat,
            ProcessKind.Game => EndRefusal.Game,
            ProcessKind.Galroza => EndRefusal.Galroza,
            _ => gameRunning ? EndRefusal.GameRunning : EndRefusal.None,
        };
    }
}
