namespace EvraFen.Bench.Model;

/// <summary>
/// One measured boot from the System log. Kernel-mode PreBoot is NOT here: the System log records it too late
/// to be reliable, so the bench does not claim it.
/// </summary>
public sealed record BootRecord(
    DateTimeOffset At,
    double BootTimeMs,
    double MainPathMs,
    double PostBootMs,
    bool Excluded);

/// <summary>
/// Boots flagged Excluded stay in the list, so the record of measured boots stays complete.
/// </summary>
public sealed record BootDetail(IReadOnlyList<BootRecord> Boots) : BenchDetail;
