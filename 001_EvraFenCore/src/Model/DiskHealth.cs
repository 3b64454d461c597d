namespace EvraFen.Core.Model;

/// <summary>Rollup health for a physical disk.</summary>
public enum DiskHealthStatus { Unknown, Healthy, Warning, Unhealthy }

/// <param name="Name">Friendly disk name, e.g. "PM9A1 NVMe".</param>
/// <param name="Media">Concrete media kind when the device exposes one; otherwise <see cref="DiskMediaKind.Unknown"/>.</param>
/// <param name="Bus">Bus technology, e.g. "PCIe Gen4 x4" or "SATA"; null when the bus type has no label.</param>
/// <param name="SizeBytes">Raw capacity in bytes (0 when unknown).</param>
/// <param name="Health">Rollup health.</param>
/// <param name="TemperatureC">Current temperature in °C; null when not exposed.</param>
/// <param name="TemperatureMaxC">Lifetime temperature maximum in °C; null when not exposed.</param>
/// <param name="WearPercent">Percentage of rated lifetime consumed (0..100); null when not exposed.</param>
/// <param name="PowerOnHours">Power-on hours; null when not exposed.</param>
/// <param name="ReadErrors">Cumulative read errors; null when not exposed.</param>
/// <param name="WriteErrors">Cumulative write errors; null when not exposed.</param>
public sealed record DiskHealth(
    string Name,
    DiskMediaKind Media,
    string? Bus,
    ulong SizeBytes,
    DiskHealthStatus Health,
    int? TemperatureC,
    int? TemperatureMaxC,
    int? WearPercent,
    int? PowerOnHours,
    ulong? ReadErrors,
    ulong? WriteErrors);
