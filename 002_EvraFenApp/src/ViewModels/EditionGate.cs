/*
 * The shell's one view of the current edition. Pages ask it whether a feature is open; a locked
 * feature is offered instead of opened, through UpgradeRequested, which the shell answers with the
 * upgrade dialog.
 */
using EvraFen.Core.Licensing;

namespace EvraFen.App.ViewModels;

/// <summary>Which features the current edition opens.</summary>
public sealed class EditionGate
{
    /// <summary>The edition in force; the shell sets it from the licence.</summary>
    public LicenseEdition Edition { get; set; } = LicenseEdition.Full;

    /// <summary>A test key is running.</summary>
    public bool IsTest => Edition == LicenseEdition.Test;

    /// <summary>Asked when a locked feature is wanted; null for the plain offer.</summary>
    public event Action<EditionFeature?>? UpgradeRequested;

    /// <summary>Whether the edition opens the feature.</summary>
    public bool Allows(EditionFeature feature) => EditionPolicy.Allows(Edition, feature);

    /// <summary>Offers the upgrade for a feature (or in general).</summary>
    public void Offer(EditionFeature? feature) => UpgradeRequested?.Invoke(feature);
}
