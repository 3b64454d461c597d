namespace EvraFen.Core.Engine;

/// <summary>One action within a plan, before execution.</summary>
/// <param name="Target">A registry path (HKLM\... / HKCU\...) or a service name.</param>
/// <param name="CurrentText">The current value in text form, or null when absent.</param>
/// <param name="DesiredText">The desired value in text form, or null for "remove".</param>
/// <param name="Satisfied">Already in the desired state; no action, not journaled as applicable.</param>
/// <param name="TargetAbsent">The target could not be read — requests are skipped, not failed.</param>
public sealed record PlannedAction(
    int Index,
    string Target,
    string? CurrentText,
    string? DesiredText,
    bool Satisfied,
    bool TargetAbsent,
    bool OnPendingPlan = false);
