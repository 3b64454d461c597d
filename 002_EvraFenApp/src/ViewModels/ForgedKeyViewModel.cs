/*
 * Wraps one issued license key for display. It provides a copy command and shows a short serial,
 * the term, the issuer, the price and the last activation day, all derived from the key info, plus
 * a reveal flag that the view toggles.
 */
using System.Globalization;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Licensing;

namespace EvraFen.App.ViewModels;

/// <summary>
/// Выпущенный ключ: текст для копирования и карточка с серийным номером, сроком,
/// выпустившим, ценой и последним днём активации.
/// </summary>
public sealed class ForgedKeyViewModel : ObservableObject
{
    private bool _isRevealed;

    public ForgedKeyViewModel(ForgedKey key, IUserInteraction ui)
    {
        Key = key;
        // The confirmation message names the eight-character Serial, not the full key.
        CopyCommand = new RelayCommand(() => KeygenViewModel.Copy(ui, key.Text, UiText.Format("Keygen.CopiedOne", Serial)));
    }

    public ForgedKey Key { get; }
    public string Text => Key.Text;
    /// <summary>
    /// Assumes the serial has at least eight characters; a shorter one makes the range throw.
    /// </summary>
    public string Serial => Key.Info.Serial[..8];
    public string Term => KeygenViewModel.TermLabel(Key.Info.DurationDays);
    /// <summary>
    /// Keys from the publisher show "ROOT"; any other issuer shows the reseller label with its
    /// Sequence, or 0 when there is none.
    /// </summary>
    public string Issuer => Key.Info.Issuer != LicenseIssuer.Publisher ? UiText.Format("Keygen.IssuerReseller", Key.Info.Sequence ?? 0) : "ROOT";
    /// <summary>
    /// Empty when the key carries no price.
    /// </summary>
    public string Price => Key.Info.PriceCents is { } price ? KeygenViewModel.Money(price) : string.Empty;

    /// <summary>Последний день, когда ключ ещё можно активировать.</summary>
    public string Deadline => UiText.Format("Keygen.Deadline", Key.Info.ActivationClosesOn.AddDays(-1).ToString("dd/MM/yyyy", CultureInfo.CurrentCulture));

    public bool IsRevealed { get => _isRevealed; set => Set(ref _isRevealed, value); }

    public RelayCommand CopyCommand { get; }
}
