namespace EvraFen.Bench.Model;

/// <summary>Detail payload for the Network section. A target that never answered is recorded, not omitted:
/// <c>Received</c> is 0, every statistic is unset, and <see cref="PingTargetResult.LossPercent"/>
/// is 100.</summary>
public sealed record PingTargetResult(
    string Name,
    string Address,
    int Sent,
    int Received,
    double? MedianMs,
    double? P95Ms,
    double? MaxMs,
    double? JitterMs,
    double LossPercent);

/// <summary>
/// One entry per pinged target, unanswered targets included, so a consumer can read loss for every
/// target it configured.
/// </summary>
public sealed record NetworkDetail(IReadOnlyList<PingTargetResult> Targets) : BenchDetail;
