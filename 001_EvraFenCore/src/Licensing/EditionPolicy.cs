using EvraFen.Core.Model;

namespace EvraFen.Core.Licensing;

/// <summary>
/// The parts of the product an edition can hold back. A test key opens the optimization's Safe
/// tweaks only; a full key opens everything.
/// </summary>
public enum EditionFeature
{
    Optimization,
    Debloat,
    Detox,
    Cleaner,
    Tools,
    /// <summary>Ending background programs before a game.</summary>
    ProcessPrepare,
}

/// <summary>Which features each edition opens.</summary>
public static class EditionPolicy
{
    /// <summary>Whether the edition opens the feature.</summary>
    public static bool Allows(LicenseEdition edition, EditionFeature feature) =>
        edition != LicenseEdition.Test || feature == EditionFeature.Optimization;

    /// <summary>The feature a tweak belongs to: its debloat or detox module, else the optimization.</summary>
    public static EditionFeature FeatureOf(TweakDefinition tweak) =>
        tweak.IsDebloat ? EditionFeature.Debloat
        : tweak.IsDetox ? EditionFeature.Detox
        : EditionFeature.Optimization;

    /// <summary>
    /// The first feature among the tweaks that the edition does not open, or null when it opens
    /// them all. A test key opens only the Safe tweaks of the optimization.
    /// </summary>
    public static EditionFeature? FirstLocked(LicenseEdition edition, IEnumerable<TweakDefinition> tweaks)
    {
        foreach (var tweak in tweaks)
        {
            var feature = FeatureOf(tweak);
            if (!Allows(edition, feature) || (edition == LicenseEdition.Test && tweak.Tier != Tier.Safe)) return feature;
        }
        return null;
    }
}

/// <summary>The edition in force does not open the feature; nothing was done.</summary>
public sealed class EditionLockedException : Exception
{
    public EditionLockedException(EditionFeature feature)
        : base($"The current edition does not open {feature}.") => Feature = feature;

    public EditionFeature Feature { get; }
}
