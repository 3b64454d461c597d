using EvraFen.Core.Abstractions;

namespace EvraFen.Core.Windows;

/// <summary>
/// <see cref="IWritePolicy"/> for release builds. Allows writes everywhere.
/// </summary>
public sealed class ReleaseWritePolicy : IWritePolicy
{
    public static ReleaseWritePolicy Instance { get; } = new();

    /// <summary>
    /// The scope is ignored, so every scope is allowed.
    /// </summary>
    public WriteDecision Evaluate(WriteScope scope) => WriteDecision.Allow;
}
