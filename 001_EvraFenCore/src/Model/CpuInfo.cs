namespace EvraFen.Core.Model;

public sealed record CpuInfo
{
    public required string Vendor { get; init; }
    public required string Brand { get; init; }

    public int LogicalProcessors { get; init; }
    public int PhysicalCores { get; init; }
    /// <summary>
    /// Defaults to an empty list rather than null, so readers can enumerate without a null check.
    /// </summary>
    public IReadOnlyList<int> EfficiencyClasses { get; init; } = [];
    public IReadOnlyList<CacheInfo> L3Caches { get; init; } = [];

    public required CpuClass Class { get; init; }
}

/// <summary>One data or unified cache: its level, size and how many logical processors share it.</summary>
public sealed record CacheInfo(int Level, long SizeBytes, int SharedBy);
