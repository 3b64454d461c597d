using EvraFen.Core.Abstractions;
using EvraFen.Core.Cleaning;
using EvraFen.Core.Journaling;
using EvraFen.Core.Primitives;

namespace EvraFen.Core.Engine;

/// <summary>
/// The one-shot tools beside the catalog: memory read-out, restore point, DNS flush, timer
/// resolution and the QoS table. Each call goes straight to one system port; nothing here is
/// journaled, and a port that is not there answers null or refuses as the port itself does.
/// </summary>
public static class AdvancedTools
{
    /// <summary>The description given to restore points made from the tools.</summary>
    public const string RestorePointDescription = "EVRAFEN";

    /// <summary>The physical-memory state, or null when it cannot be read.</summary>
    public static MemorySnapshot? ReadMemory(EngineContext context) =>
        context.Services.MemoryLists.Snapshot();

    /// <summary>Asks the system for a restore point; detail carries the port's explanation.</summary>
    public static RestorePointOutcome CreateRestorePoint(EngineContext context, out string detail)
    {
        var outcome = context.Services.RestorePoints.Create(RestorePointDescription, out var text);
        detail = text ?? string.Empty;
        return outcome;
    }

    /// <summary>The most recent restore point, as the port reads it.</summary>
    public static RestorePointQuery LatestRestorePoint(EngineContext context) =>
        context.Services.RestorePoints.Latest();

    /// <summary>Flushes the resolver cache through the cleaner's tools.</summary>
    public static bool FlushDns(EngineContext context, ICleanerTools tools) => tools.FlushDns();

    /// <summary>The timer resolution, or null when it cannot be read.</summary>
    public static TimerResolution? ReadTimer(EngineContext context) =>
        context.Services.Timer.Query();

    /// <summary>Requests (set) or withdraws a period and returns the granted one.</summary>
    public static uint RequestTimer(EngineContext context, uint period, bool set) =>
        context.Services.Timer.Request(period, set);

    /// <summary>The QoS policies, or null when the table cannot be read.</summary>
    public static IReadOnlyList<QosPolicyEntry>? ReadQos(EngineContext context)
    {
        try
        {
            return context.Services.Qos.List();
        }
        catch (Exception e) when (e is System.Management.ManagementException or UnauthorizedAccessException
            or System.Runtime.InteropServices.COMException)
        {
            return null;
        }
    }

    /// <summary>Whether the policy is one the QoS tweak owns, by its name prefix.</summary>
    public static bool IsGalrozaRule(QosPolicyEntry rule) =>
        rule.Name.StartsWith(QosDscpPrimitive.NamePrefix, StringComparison.Ordinal);

    /// <summary>
    /// The executables the active QoS tweak marks, from its last active instance; empty when it is
    /// not applied.
    /// </summary>
    public static IReadOnlyList<string> QosExecutables(JournalState state)
    {
        var last = state.Active.LastOrDefault(i => i.TweakId == QosTweakId);
        return last is null
            ? Array.Empty<string>()
            : last.Actions.Select(a => a.Applied).OfType<QosState>()
                .SelectMany(s => s.Entries).Select(e => e.Executable)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The catalog id of the QoS tweak.</summary>
    public const string QosTweakId = "net.qos.dscp";
}
