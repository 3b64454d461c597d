namespace EvraFen.Shared.Guardrails;

/// <summary>
/// Closed target-kind vocabulary of the guarded worker surface.
/// </summary>
internal enum GuardTargetKind
{
    /// <summary>
    /// Every kind of target the guarded worker may change; a new kind needs a value here first.
    /// </summary>
    Registry,
    Service,
    ScheduledTask,
    PowerScheme,
    PowerSetting,
    SystemParameters,
    Bcd,
    Display,
    Dns,
    Startup,
    SearchIndex,
    MemoryAgent,
    Appx,
    AgentTask,
    QosPolicy,
    ProcessEnd,
}
