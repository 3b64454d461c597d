namespace EvraFen.Core.Windows;

/// <summary>Built-in tool identities used by the typed runner.</summary>
public enum SystemTool
{
    /// <summary>
    /// Built-in tools the runner may start; no free-form command is named here.
    /// </summary>
    FlushDns,
    ComponentStoreCleanup
}
