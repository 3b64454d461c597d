using EvraFen.Core.Abstractions;

namespace EvraFen.Core.Windows;

/// <summary>
/// Selects the write policy for the current build.
/// </summary>
public static class WritePolicies
{
    /// <summary>
    /// This is a compile-time constant that ForThisBuild does not consult.
    /// </summary>
    public const bool Latched = false;

    /// <summary>
    /// The policy this binary was built for.
    /// </summary>
    public static IWritePolicy ForThisBuild()
    {
        // Always the release policy. PreReleaseWritePolicy is never chosen here.
        return ReleaseWritePolicy.Instance;
    }
}
