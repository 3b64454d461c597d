using EvraFen.Bench.Model;
using EvraFen.Bench.Storage;
using EvraFen.Core.Abstractions;

namespace EvraFen.Bench;

/// <summary>
/// The measuring, as a class. Callers hold one of these, and none of them owns the probing
/// or the <em>comparing</em>.
/// </summary>
public sealed class BenchRunner(IBenchProbes probes, Func<BenchMetadata> metadata, IClock clock)
{
    /// <summary>
    /// Exposed so callers can reach the probes directly, without going through a run.
    /// </summary>
    public IBenchProbes Probes { get; } = probes;

    /// <summary>Which warnings a prospective baseline would carry – without measuring anything.</summary>
    public IReadOnlyList<PreconditionCode> Preflight(BenchKind kind, string? target,
        IEnumerable<BenchRun> history)
    {
        var current = metadata();
        var reference = Reference(kind, target, history);

        // With no earlier baseline the reference metadata is null, and the check is made without
        // one.
        return BenchConditions.Check(current, reference?.Metadata);
    }

    /// <summary>Measure once, and bundle the result with its conditions.</summary>
    public async Task<BenchRun> RunAsync(BenchRequest request, IEnumerable<BenchRun> history,
        CancellationToken cancellation)
    {
        // Conditions are captured before the probe runs, so the stored metadata and warnings
        // describe the machine as it was when measuring began.
        var start = metadata();
        var reference = Reference(request.Kind, request.Target, history);
        var warnings = BenchConditions.Check(start, reference?.Metadata);
        // Taken after the preflight work, so only the probe itself counts toward the duration.
        var began = clock.UtcNow;

        // Frames requires a target and throws before any probing when it is null; an unknown kind
        // throws without measuring.
        var result = request.Kind switch
        {
            BenchKind.Frames => await probes.FramesAsync(
                request.Target ?? throw new ArgumentException("A process name is required.", nameof(request)),
                request.Duration, cancellation).ConfigureAwait(false),
            BenchKind.Network => await probes.NetworkAsync(request.Targets, request.Count, cancellation)
                .ConfigureAwait(false),
            BenchKind.Boot => probes.Boot(request.Count), // nothing to wait for
            BenchKind.Idle => await probes.IdleAsync(request.StartupItems, cancellation).ConfigureAwait(false),
            BenchKind.Dpc => await probes.DpcAsync(request.Duration, cancellation).ConfigureAwait(false),
            _ => throw new ArgumentOutOfRangeException(nameof(request))
        };

        // The target stored here also decides future references: frame runs match a later baseline
        // by this process name, ignoring case.
        return new BenchRun
        {
            Id = BenchStore.NewId(),
            Kind = request.Kind,
            Phase = request.Phase,
            Target = request.Kind switch
            {
                BenchKind.Frames => request.Target,
                BenchKind.Network => string.Join(",", request.Targets.Select(t => t.Name)),
                _ => null
            },
            StartedAt = began,
            DurationSeconds = Math.Round((clock.UtcNow - began).TotalSeconds, 1),
            Metadata = start,
            Metrics = result.Metrics,
            Detail = result.Detail,
            Warnings = warnings
        };
    }

    /// <summary>
    /// The run a new measurement is compared against: the most recent <em>baseline of the same
    /// kind</em> – and, for frame times, of the same process.
    /// </summary>
    private static BenchRun? Reference(BenchKind kind, string? target, IEnumerable<BenchRun> history) =>
        history
            .Where(r => r.Kind == kind && r.Phase == BenchPhase.Baseline
                        && (kind != BenchKind.Frames || string.Equals(r.Target, target, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(r => r.StartedAt)
            .FirstOrDefault();
}
