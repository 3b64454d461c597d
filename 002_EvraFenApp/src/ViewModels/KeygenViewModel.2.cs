/*
 * Turns licensing records (issued keys, ledger keys, sales, resellers and monthly reports) into
 * strings, flags and commands that a WPF view can bind to directly. Dates are formatted with the
 * current culture, and money, term and month labels come from shared static helpers on
 * KeygenViewModel. Most rows compute every value once in their constructor and expose only
 * getters, so a changed record needs a new row. Actions passed in by the owner are wrapped in
 * RelayCommands that hand the row's own record back, so the decision and any rebuild stay with the
 * owner. ForgedKeyViewModel is the exception: it derives its labels from Key on every read and has
 * one settable flag.
 */
using System.Globalization;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Licensing;

namespace EvraFen.App.ViewModels;

/// <summary>Un reseller acreditado, con el vencimiento de su cobertura.</summary>
public sealed class ResellerRowViewModel
{
    public ResellerRowViewModel(LedgerReseller reseller, DateOnly coveredUntil,
        LedgerReport? lastReport, DateOnly today, Action<LedgerReseller> renew,
        Action<LedgerReseller> reset,
        IReadOnlyList<KeygenNote>? notes = null, Action<LedgerReseller>? openNotes = null)
    {
        // With no notes passed, the count reads zero, NoteLine stays null and HasOpenError is
        // false.
        notes ??= [];
        NotesLabel = UiText.Format("Keygen.Notes.Count", notes.Count);
        // Previews only the first note in the order the caller supplied.
        NoteLine = notes.Count > 0 ? OneLine(notes[0].Text) : null;
        HasOpenError = notes.Any(n => n.IsOpenError);
        // When no openNotes action is given, the command runs but does nothing.
        NotesCommand = new RelayCommand(() => openNotes?.Invoke(reseller));
        Name = reseller.Name;
        KeyId = reseller.KeyId;
        Quotas = UiText.Format("Keygen.ResellerQuotas",
            reseller.WeekQuota, reseller.HalfMonthQuota, reseller.MonthQuota);
        // Coverage ending today still counts as active; it lapses from the next day.
        IsActive = coveredUntil >= today;
        Covered = IsActive
            ? UiText.Format("Keygen.CoveredUntil", coveredUntil.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture))
            : UiText.Format("Keygen.CoveredEnded", coveredUntil.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture));
        // Without a report, a fixed label is shown. Otherwise the label shows the month, the sale
        // count and the publisher's share.
        LastReport = lastReport is null ? UiText.Get("Keygen.NoReport")
            : UiText.Format("Keygen.LastReport", KeygenViewModel.MonthLabel(lastReport.Year, lastReport.Month),
                lastReport.Sales, KeygenViewModel.Money(lastReport.PublisherCents));
        RenewCommand = new RelayCommand(() => renew(reseller));
        ResetCommand = new RelayCommand(() => reset(reseller));
    }

    public string Name { get; }
    public string KeyId { get; }
    public string Quotas { get; }
    public bool IsActive { get; }
    public string Covered { get; }
    public string LastReport { get; }
    public RelayCommand RenewCommand { get; }
    public RelayCommand ResetCommand { get; }
    public string NotesLabel { get; }
    /// <summary>La primera nota, recortada.</summary>
    public string? NoteLine { get; }
    public bool HasOpenError { get; }
    public RelayCommand NotesCommand { get; }

    /// <summary>
    /// Turns line breaks into spaces and trims the result. Text over 90 characters is cut to 90
    /// with an ellipsis added, so a 120-character note becomes 90 characters plus "…".
    /// </summary>
    private static string OneLine(string text)
    {
        var single = text.ReplaceLineEndings(" ").Trim();
        return single.Length > 90 ? single[..90] + "…" : single;
    }
}
