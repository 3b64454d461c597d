using EvraFen.Bench.Model;
using EvraFen.Bench.Network;

namespace EvraFen.Bench;

/// <summary>
/// What the user asked for. Defaults are the plan's defaults, so commands and tests ask
/// for a benchmark without restating them.
/// </summary>
public sealed record BenchRequest(BenchKind Kind, BenchPhase Phase)
{
    /// <remarks>Sixty seconds unless stated otherwise.</remarks>
    public TimeSpan Duration { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>The process whose frame times are being counted (ProCap, OBS, the game).</summary>
    public string? Target { get; init; }

    /// <summary>
    /// Network runs record the names of these targets, joined by commas, as the run's target; an
    /// empty list yields an empty target.
    /// </summary>
    public IReadOnlyList<PingTarget> Targets { get; init; } = Array.Empty<PingTarget>();

    /// <summary>Packets per target, or the count handed to the boot probe.</summary>
    public int Count { get; init; } = 100;

    /// <summary>Override the count of startup entries.</summary>
    public int? StartupItems { get; init; }
}
