/*
 * Describes the licence upgrade offer: a lead line naming the requested feature when there is one,
 * the list of what each edition part unlocks and three closing choices. The requested feature is
 * moved to the top of the list and flagged. Each command records the choice in Choice and then
 * raises Closed with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.Core.Licensing;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

/// <summary>Un élément de la liste de ce qu'apporte l'offre.</summary>
public sealed record UpgradeItem(string Icon, string Title, string Text, bool IsFocus);

/// <summary>
/// L'offre d'amélioration de la licence : ce qu'elle débloque, la fonction demandée en
/// tête, et le choix de l'utilisateur (acheter, saisir une clé, plus tard).
/// </summary>
public sealed class UpgradeViewModel
{
    public const string ShopUrl = "https://shop.example";

    /// <summary>
    /// Pairs each feature with its icon key; this order is the display order apart from the
    /// requested feature moving first.
    /// </summary>
    private static readonly (EditionFeature Feature, string Key)[] Parts =
    [
        (EditionFeature.Optimization, "Icon.Optimization"),
        (EditionFeature.Debloat, "Icon.Debloat"),
        (EditionFeature.Detox, "Icon.Detox"),
        (EditionFeature.Cleaner, "Icon.Cleaner"),
        (EditionFeature.Tools, "Icon.Tools"),
        (EditionFeature.ProcessPrepare, "Icon.Processes"),
    ];

    /// <summary>Ce que l'offre achetée rend possible.</summary>
    public IReadOnlyList<string> Included { get; } =
    [
        UiText.Get("Upgrade.Included.Safe"),
        UiText.Get("Upgrade.Included.Modulox"),
        UiText.Get("Upgrade.Included.Library"),
        UiText.Get("Upgrade.Included.Bench"),
        UiText.Get("Upgrade.Included.Audit"),
        UiText.Get("Upgrade.Included.Restore"),
    ];


    /// <summary>L'hôte affiché, tiré de l'URL de la boutique.</summary>
    public string Site { get; } = new Uri(ShopUrl).Host;

    /// <summary>
    /// A null feature gives the generic lead and flags no item.
    /// </summary>
    public UpgradeViewModel(EditionFeature? feature)
    {
        Feature = feature;
        Lead = feature is { } f
            ? UiText.Format("Upgrade.LeadFeature", UiText.Get($"Edition.Feature.{f}"))
            : UiText.Get("Upgrade.Lead");

        // Sorting on a boolean puts the matching item first, and OrderByDescending is stable, so
        // the others keep the order of Parts; for example, Systrim requested gives Systrim, then
        // EvraFenCore, EvraFenLiveTweak and so on.
        Unlocks = [.. Parts.OrderByDescending(p => p.Feature == feature)
            .Select(p => new UpgradeItem(
                p.Key,
                UiText.Get($"Upgrade.Item.{p.Feature}"),
                UiText.Get($"Upgrade.Item.{p.Feature}.Text"),
                p.Feature == feature))];

        BuyCommand = new RelayCommand(() => Close(UpgradeChoice.Buy));
        HaveKeyCommand = new RelayCommand(() => Close(UpgradeChoice.HaveKey));
        LaterCommand = new RelayCommand(() => Close(UpgradeChoice.Later));
    }

    /// <summary>
    /// Raised on every command execution, so running commands twice raises it twice.
    /// </summary>
    public event Action<UpgradeChoice> Closed;

    public EditionFeature? Feature { get; }
    public string Lead { get; }
    public IReadOnlyList<UpgradeItem> Unlocks { get; }

    /// <summary>
    /// Holds the enum's default value until a command has run.
    /// </summary>
    public UpgradeChoice Choice { get; private set; }

    public RelayCommand BuyCommand { get; }
    public RelayCommand HaveKeyCommand { get; }
    public RelayCommand LaterCommand { get; }

    private void Close(UpgradeChoice choice)
    {
        // Choice is set before the event so handlers that read it see the new value.
        Choice = choice;
        Closed?.Invoke(choice);
    }
}
