namespace EvraFen.Core.Model;

/// <summary>
/// Base of every catalog action. The concrete record type alone says what kind of target the
/// action drives; the primitive factory picks the primitive from it.
/// </summary>
public abstract record ActionDefinition
{
    /// <summary>
    /// An optional action that cannot run is skipped and does not stop the rest of its tweak.
    /// </summary>
    public bool Optional { get; init; }
}
