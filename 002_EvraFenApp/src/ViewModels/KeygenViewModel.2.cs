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

/// <summary>Una línea de la retransmisión. El código se tiñe clave por clave con
/// su índice; un solo tono para la línea entera lo privaría del arcoíris.</summary>
public sealed record TerminalLine(
    TerminalTone Tone, string Step, string Detail, string Value, bool IsHex = false, int KeyIndex = -1);

/// <summary>La retransmisión de una ejecución: las líneas, los estados animados, y
/// el cierre.</summary>
public sealed record TerminalRun(
    string Command, IReadOnlyList<TerminalLine> Lines, int Steps, string Done);

/// <summary>Una clave generada por la suite, con su ficha para copiar.</summary>
public sealed class ForgedKeyViewModel : ObservableObject
{
    /// <summary>
    /// Starts false, so a new key begins hidden until the view sets IsRevealed.
    /// </summary>
    private bool _isRevealed;

    public ForgedKeyViewModel(ForgedKey key, IUserInteraction ui)
    {
        Key = key;
        // The copy confirmation names the key by Serial, its first eight characters, while the
        // clipboard receives the full key text.
        CopyCommand = new RelayCommand(() =>
            KeygenViewModel.Copy(ui, key.Text, UiText.Format("Keygen.CopiedOne", Serial)));
    }

    public ForgedKey Key { get; }

    public string Text => Key.Text;
    /// <summary>
    /// Takes the first eight characters, so a serial "ABCD1234EF56" is shown as "ABCD1234".
    /// </summary>
    public string Serial => Key.Info.Serial[..8];

    /// <summary>
    /// Only commercial keys show a duration; every other edition gets the fixed test label.
    /// </summary>
    public string Term => Key.Info.Edition == LicenseEdition.Commercial
        ? KeygenViewModel.TermLabel(Key.Info.DurationDays)
        : UiText.Get("Keygen.Term.Test");

    /// <summary>
    /// Keys not issued by root show their reseller sequence, with 0 when none is recorded.
    /// </summary>
    public string Issuer => Key.Info.Issuer == LicenseIssuer.Root
        ? "ROOT"
        : UiText.Format("Keygen.IssuerReseller", Key.Info.Sequence ?? 0);

    /// <summary>
    /// An unpriced key yields an empty string, so the price cell shows nothing.
    /// </summary>
    public string Price => Key.Info.PriceCents is { } price ? KeygenViewModel.Money(price) : string.Empty;

    /// <summary>
    /// Shows the day before ActivationClosesOn, so a close date on the 15th reads as the 14th.
    /// Other editions show trial hours instead, with 48 when none are recorded.
    /// </summary>
    public string Deadline => Key.Info.Edition == LicenseEdition.Commercial
        ? UiText.Format("Keygen.Deadline",
            Key.Info.ActivationClosesOn.AddDays(-1).ToString("dd/MM/yyyy", CultureInfo.CurrentCulture))
        : UiText.Format("Keygen.DeadlineTest", Key.Info.TrialHours ?? 48);

    /// <summary>
    /// The only mutable member in these rows. It is stored through the base Set helper.
    /// </summary>
    public bool IsRevealed
    {
        get => _isRevealed;
        set => Set(ref _isRevealed, value);
    }

    public RelayCommand CopyCommand { get; }
}

/// <summary>Alerta descartable de la terminal.</summary>
public sealed record AlertViewModel(Tone Tone, string Text);

/// <summary>Una clave del registro firmado, con su ficha de copia.</summary>
public sealed class HistoryKeyViewModel
{
    public HistoryKeyViewModel(LedgerKey key, IUserInteraction ui)
    {
        // Serials shorter than eight characters are kept whole. The copy message below clamps the
        // same way.
        Serial = key.Serial.Length >= 8 ? key.Serial[..8] : key.Serial;
        Term = key.Edition == LicenseEdition.Commercial
            ? KeygenViewModel.TermLabel(key.DurationDays)
            : UiText.Get("Keygen.Term.Test");
        Date = key.IssuedOn.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
        // A missing note shows an em dash rather than an empty cell.
        Note = key.Note ?? "—";
        CopyCommand = new RelayCommand(() => KeygenViewModel.Copy(ui, key.Key,
            UiText.Format("Keygen.CopiedOne", key.Serial[..Math.Min(8, key.Serial.Length)])));
    }

    public string Serial { get; }
    public string Term { get; }
    public string Date { get; }
    public string Note { get; }
    public RelayCommand CopyCommand { get; }
}

/// <summary>Una venta con su precio descompuesto: lo que percibe el editor, lo
/// que percibe el reseller y el estado del cobro. Es vista — los cálculos los
/// hace el Core.</summary>
public sealed class SaleLineViewModel
{
    public SaleLineViewModel(LedgerKey key, IUserInteraction ui, Action<LedgerKey> toggle)
    {
        // A missing price counts as zero, so the price, publisher and reseller columns all show
        // zero money.
        var price = key.PriceCents ?? 0;
        Date = key.IssuedOn.ToString("dd/MM", CultureInfo.CurrentCulture);
        Serial = key.Serial[..Math.Min(8, key.Serial.Length)];
        Term = KeygenViewModel.TermLabel(key.DurationDays);
        Client = key.Client ?? "—";
        Payment = key.Payment ?? "—";
        Price = KeygenViewModel.Money(price);
        // The publisher and reseller shares come from ResellerPricing; this row only formats them.
        Publisher = KeygenViewModel.Money(ResellerPricing.PublisherCents(price));
        Reseller = KeygenViewModel.Money(ResellerPricing.ResellerCents(price));
        // Any status other than Paid is shown as pending.
        IsPaid = key.Status == SaleStatus.Paid;
        Status = UiText.Get(IsPaid ? "Keygen.Sale.Paid" : "Keygen.Sale.Pending");
        // The row never changes IsPaid itself. The owner receives the ledger key and must rebuild
        // the row to show the new status.
        ToggleCommand = new RelayCommand(() => toggle(key));
        CopyCommand = new RelayCommand(() => KeygenViewModel.Copy(ui, key.Key,
            UiText.Format("Keygen.CopiedOne", Serial)));
    }

    public string Date { get; }
    public string Serial { get; }
    public string Term { get; }
    public string Client { get; }
    public string Payment { get; }
    public string Price { get; }
    public string Publisher { get; }
    public string Reseller { get; }
    public bool IsPaid { get; }
    public string Status { get; }
    public RelayCommand ToggleCommand { get; }
    public RelayCommand CopyCommand { get; }
}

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

/// <summary>Un reporte mensual con su conciliación.</summary>
public sealed class ReportRowViewModel
{
    public ReportRowViewModel(LedgerReport report, Action<LedgerReport> toggle)
    {
        Reseller = report.ResellerName;
        Month = KeygenViewModel.MonthLabel(report.Year, report.Month);
        Sales = report.Sales.ToString(CultureInfo.CurrentCulture);
        Revenue = KeygenViewModel.Money(report.PriceCents);
        Publisher = KeygenViewModel.Money(report.PublisherCents);
        HasAnomalies = report.Anomalies > 0;
        // Zero anomalies show a check mark instead of a count.
        Anomalies = report.Anomalies == 0 ? "✓" : UiText.Format("Keygen.AnomalyCount", report.Anomalies);
        IsReceived = report.CommissionReceived;
        Commission = UiText.Get(report.CommissionReceived ? "Keygen.Commission.Received" : "Keygen.Commission.Due");
        // As with sales, toggling hands the report back to the owner. IsReceived and Commission
        // stay fixed for this row's lifetime.
        ToggleCommand = new RelayCommand(() => toggle(report));
    }

    public string Reseller { get; }
    public string Month { get; }
    public string Sales { get; }
    public string Revenue { get; }
    public string Publisher { get; }
    public bool HasAnomalies { get; }
    public string Anomalies { get; }
    public bool IsReceived { get; }
    public string Commission { get; }
    public RelayCommand ToggleCommand { get; }
}
