namespace EvraFen.Bench.Model;

/// <summary>
/// A specific condition a measurement was recorded under. The user sees the corresponding English
/// sentence, never the code.
/// </summary>
public enum PreconditionCode
{
    RecentBoot,
    OnBattery,
    PowerSourceUnknown,
    RebootPending,
    BuildDiffers,
    PowerSchemeDiffers,
    DriverDiffers,
    OverlaysDiffer,
}
