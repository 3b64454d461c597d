namespace EvraFen.Bench.Model;

/// <summary>
/// A specific condition a measurement was recorded under. The user sees the corresponding English
/// sentence, never the code (design §11.3.1, §17.3).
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
