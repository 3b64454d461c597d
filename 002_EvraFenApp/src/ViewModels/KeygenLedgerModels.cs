using System;
using System.Collections.Generic;
using System.Globalization;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Licensing;

namespace EvraFen.App.ViewModels;

public sealed record TerminalLine(
    TerminalTone Tone,
    string Step,
    string Detail,
    string Value,
    bool IsHex = false,
    int KeyIndex = -1);

public sealed record TerminalRun(
    string Command,
    IReadOnlyList<TerminalLine> Lines,
    int Steps,
    string Done);

public sealed record AlertViewModel(Tone Tone, string Text);

/// <summary>Livro de vendas: uma linha, o preço que o cliente paga e a quebra do
/// pagamento.</summary>
public sealed class SaleLineViewModel
{
    public SaleLineViewModel(LedgerKey key, IUserInteraction ui,
        Action<LedgerKey> toggle)
    {
        // A missing price counts as zero cents, so the price and both shares show a zero amount
        // rather than staying blank.
        int cents = key.PriceCents ?? 0;
        Date = key.IssuedOn.ToString("dd/MM", CultureInfo.CurrentCulture);
        // This takes at most the first 8 characters. Math.Min keeps a shorter serial from throwing
        // on the range.
        Serial = key.Serial[..Math.Min(8, key.Serial.Length)];
        Term = KeygenViewModel.TermLabel(key.DurationDays);
        Client = key.Client ?? "—";
        Payment = key.Payment ?? "—";
        Price = KeygenViewModel.Money(cents);
        Publisher = KeygenViewModel.Money(ResellerPricing.PublisherCents(cents));
        Reseller = KeygenViewModel.Money(ResellerPricing.ResellerCents(cents));
        // Only SaleStatus.Paid counts as paid. Any other status shows as pending.
        IsPaid = key.Status == SaleStatus.Paid;
        Status = UiText.Get(IsPaid ? "Keygen.Sale.Paid" : "Keygen.Sale.Pending");

        // Every property is fixed at construction, so a toggled status only appears once the
        // caller builds a new row from the updated key.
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

/// <summary>
/// Livro de chaves — o recibo. Texto pré-formatado por construção: a UI só
/// enfileira, nunca formata.
/// </summary>
public sealed class HistoryKeyViewModel
{
    public HistoryKeyViewModel(LedgerKey key, IUserInteraction ui)
    {
        // This gives the same prefix as the copy message below; each is computed from the full key
        // serial.
        Serial = key.Serial.Length >= 8 ? key.Serial[..8] : key.Serial;
        Term = KeygenViewModel.TermLabel(key.DurationDays);
        Date = key.IssuedOn.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
        Note = key.Note ?? "—";

        CopyCommand = new RelayCommand(() => KeygenViewModel.Copy(ui, key.Key,
            UiText.Format("Keygen.CopiedOne",
                key.Serial[..Math.Min(8, key.Serial.Length)])));
    }

    public string Serial { get; }

    public string Term { get; }

    public string Date { get; }

    public string Note { get; }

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

/// <summary>Relatórios da rede — o que cada revendedor mandou e o que o
/// publicador ainda não cobrou.</summary>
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
        // Zero anomalies shows a check mark. Any other count goes through the localized count
        // text.
        Anomalies = report.Anomalies == 0
            ? "✓"
            : UiText.Format("Keygen.AnomalyCount", report.Anomalies);
        IsReceived = report.CommissionReceived;
        Commission = UiText.Get(report.CommissionReceived
            ? "Keygen.Commission.Received" : "Keygen.Commission.Due");
        // The row does not change itself. The caller must rebuild it to show the new commission
        // state.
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
