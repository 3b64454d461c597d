/*
 * Defines the engine's exception family. Every type derives from GalrozaEngineException, so a
 * caller can catch that one base type. The restore-point and write-policy failures also keep the
 * status or decision that caused them, for later inspection.
 */
using EvraFen.Core.Abstractions;

namespace EvraFen.Core.Engine;

public class GalrozaEngineException : Exception
{
    public GalrozaEngineException() { }
    public GalrozaEngineException(string message) : base(message) { }
    public GalrozaEngineException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>Apply fără restore point proaspăt (mai nou de 24h).</summary>
public sealed class RestorePointRequiredException : GalrozaEngineException
{
    /// <summary>
    /// The status outcome is written into the message, and the same status object stays available
    /// through Status.
    /// </summary>
    public RestorePointRequiredException(RestorePointStatus status)
        : base($"A restore point of less than 24 h is required ({status.Outcome}).") => Status = status;

    public RestorePointStatus Status { get; }
}

public sealed class NotElevatedException : GalrozaEngineException
{
    public NotElevatedException() : base("Administrator rights are required to change the system.") { }
}

public sealed class WriteNotAllowedException : GalrozaEngineException
{
    /// <summary>
    /// TrimEnd removes the trailing whitespace left when the detail part adds nothing after the
    /// denial.
    /// </summary>
    public WriteNotAllowedException(WriteDecision decision)
        : base($"System writes are not allowed: {decision.Denial} {decision.Detail}".TrimEnd())
        => Decision = decision;

    public WriteDecision Decision { get; }
}

public sealed class EngineLockedException : GalrozaEngineException
{
    public EngineLockedException() : base("Another EVRAFEN instance is changing the system.") { }
}

public sealed class JournalIntegrityException : GalrozaEngineException
{
    public JournalIntegrityException(string message) : base(message) { }
}

public sealed class JournalUnsafeException : GalrozaEngineException
{
    public JournalUnsafeException(string message) : base(message) { }
}
