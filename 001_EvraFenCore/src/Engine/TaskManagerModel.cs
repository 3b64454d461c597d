/*
 * Immutable records carry one refresh of the process view: ProcessGroup rows, each summing its
 * ProcessSample instances, are gathered into a TaskManagerView with system-wide totals.
 * TaskManagerContext holds the game image names and our own process id, and ProcessEndReport
 * tallies what an End request did to one group.
 */
using System;
using System.Collections.Generic;
using EvraFen.Core.Model;

namespace EvraFen.Core.Engine;

/// <summary>
/// One row of the image-name table: the instances that share the name,
/// the sum of their own reports, the bucket the caller's recognizer gave
/// the name, the closed verdict, and the heavy mark.
/// </summary>
public sealed record ProcessGroup(
    string Name,
    IReadOnlyList<ProcessSample> Instances,
    double CpuPercent,
    ulong MemoryBytes,
    ProcessKind Kind,
    EndRefusal Refusal,
    bool Heavy)
{
    /// <summary>
    /// Only the Refusal value decides this, so a heavy row or any Kind can still be ended when
    /// Refusal is None.
    /// </summary>
    public bool CanEnd => Refusal == EndRefusal.None;
}

/// <summary>
/// Everything one refresh tick read, in one value. An unknown CPU figure
/// is null rather than zero.
/// </summary>
public sealed record TaskManagerView(
    DateTimeOffset At,
    double? CpuPercent,
    int ProcessCount,
    int ThreadCount,
    int HandleCount,
    TimeSpan Uptime,
    IReadOnlyList<ProcessGroup> Groups,
    bool GameRunning);

/// <summary>
/// What a caller already has in hand: which image names are the game,
/// which are the session's games (by default the same set), and which
/// process is ours.
/// </summary>
public sealed record TaskManagerContext(
    IReadOnlySet<string> GameExecutables,
    uint OwnProcessId)
{
    /// <summary>
    /// Unless set in an initializer, this holds the same set object passed as GameExecutables, not
    /// a copy.
    /// </summary>
    public IReadOnlySet<string> SessionGames { get; init; } = GameExecutables;
}

/// <summary>
/// The account of one End request for a group: how many instances were
/// ended, how many had already gone, how many were denied, how many
/// failed, and the refusal, if any.
/// </summary>
public sealed record ProcessEndReport(
    string Name,
    int Ended,
    int Gone,
    int Denied,
    int Failed,
    EndRefusal Refusal)
{
    /// <summary>
    /// All four counts are zero here, so a refused group reports no instance touched.
    /// </summary>
    public static ProcessEndReport Refused(string name, EndRefusal refusal) =>
        new(name, 0, 0, 0, 0, refusal);
}
