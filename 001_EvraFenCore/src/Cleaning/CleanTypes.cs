/*
 * Enums naming cleanup modes, the operations a run covers, and each operation's outcome status.
 */
namespace EvraFen.Core.Cleaning;

public enum CleanerMode
{
    Analyze,
    Safe,
    Clear,
    Deep,
}

public enum CleanOperationId
{
    Temp,
    OptixShaderCache,
    RecycleBinSkips,
    ComponentStore,
}

public enum CleanStatus
{
    Skipped,
    NoOp,
    Reported,
    Removed,
    Failed,
}
