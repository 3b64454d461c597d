/*
 * Drives the license-forging page for two roles: root signs keys and supervises sub-vendors, and a
 * reseller forges keys under a certificate, records sales and exports monthly reports. Each time
 * the access object reports a change, Rebuild resets the form, builds the term choices for the
 * current role and reloads the ledger views. Form text for the count, the term and the price is
 * parsed into numbers only when it is read. A successful forge, certificate code or report import
 * fills the on-screen results and raises RunStarted with a scripted terminal run. IsForging stays
 * true from that point until Finish, and while it is true the commands that depend on it are
 * disabled. Every change to the ledger is followed by LoadBook, which rebuilds the collections and
 * figures the page binds to.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Licensing;

namespace EvraFen.App.ViewModels;

/// <summary>
/// The license forge. Two roles share it: <b>root</b> signs licenses directly and
/// supervises the sub-vendors; an <b>intendant</b> holds a delegated certificate, sells
/// keys within his quotas and reports his sales each month.
/// </summary>
public sealed partial class KeygenViewModel : ObservableObject, IPage
{
    /// <summary>
    /// Returned by Key to identify this page.
    /// </summary>
    public const string PageKey = "keygen";

    // ---- supervision (root) — long enough to re-check a page's worth of sales
    private const int HistoryLength = 40;
    // ---- the intendant's book of account
    private const int SalesLength = 200;
    /// <summary>
    /// A pending sale counts as unpaid in the alerts once more than this many days have passed
    /// since it was issued. For example, a key issued 4 days ago counts and one issued 3 days ago
    /// does not.
    /// </summary>
    private const int PendingAlertDays = 3;
    /// <summary>
    /// The end-of-coverage warning appears when the certificate's coverage ends in fewer than this
    /// many days. It also appears when that day has already passed, because the difference is then
    /// negative.
    /// </summary>
    private const int EndOfMonthAlertDays = 4;

    private readonly KeygenAccess _access;
    private readonly IUserInteraction _ui;
    private TermOption? _selectedTerm;
    private bool _alreadyPaid;
    private string? _error;
    private bool _isForging;
    private string? _resellerError;
    private string? _createdPassphrase;
    private string? _createdFor;
    private string? _code;
    private string? _codeTitle;
    private string? _codeMessage;
    private Tone _codeTone;
    private string? _reportMessage;
    private Tone _reportTone;
    /// <summary>
    /// Read only when the custom term is selected, and accepted from 1 to 3650 days.
    /// </summary>
    private string _customDays = "90";
    /// <summary>
    /// Accepted from 1 to 100 keys per forge.
    /// </summary>
    private string _count = "1";
    private string _note = string.Empty;
    private string _client = string.Empty;
    private string _payment = string.Empty;
    private string _price = string.Empty;
    private string _resellerName = string.Empty;
    /// <summary>
    /// Default quotas offered for a new sub-vendor, kept as invariant text because the form edits
    /// them as strings.
    /// </summary>
    private string _resellerWeekQuota = 30.ToString(CultureInfo.InvariantCulture);
    private string _resellerHalfQuota = 20.ToString(CultureInfo.InvariantCulture);
    private string _resellerMonthQuota = 15.ToString(CultureInfo.InvariantCulture);
    private string _codeInput = string.Empty;

    /// <summary>
    /// The commands must exist before Rebuild runs, because Rebuild and the IsForging setter call
    /// Refresh on them.
    /// </summary>
    public KeygenViewModel(KeygenAccess access, IUserInteraction ui)
    {
        _access = access;
        _ui = ui;

        // Forging is possible only with an open session and while no run is playing.
        ForgeCommand = new RelayCommand(Forge, () => !IsForging && Session is not null);
        // Copies every forged key text, one key per line, and reports how many were copied.
        CopyAllCommand = new RelayCommand(
            () => Copy(ui, string.Join(Environment.NewLine, Results.Select(r => r.Text)), UiText.Format("Keygen.CopiedAll", Results.Count)),
            () => Results.Count > 0 && !IsForging);
        ExportCommand = new RelayCommand(Export, () => Results.Count > 0 && !IsForging);
        // The ResellerName setter refreshes this command, so the button follows the name as it is
        // typed.
        CreateResellerCommand = new RelayCommand(CreateReseller, () => IsRoot && !IsForging && ResellerName.Trim().Length > 0);
        // Falls back to an empty string once the passphrase has been dismissed.
        CopyPassphraseCommand = new RelayCommand(() => Copy(ui, CreatedPassphrase ?? string.Empty, UiText.Get("Keygen.CopiedPassphrase")));
        DismissPassphraseCommand = new RelayCommand(() => { CreatedPassphrase = null; CreatedFor = null; });
        CopyCodeCommand = new RelayCommand(() => Copy(ui, GeneratedCode ?? string.Empty, UiText.Get("Keygen.CopiedCode")));
        DismissCodeCommand = new RelayCommand(() => { GeneratedCode = null; GeneratedCodeTitle = null; });
        ImportReportCommand = new RelayCommand(ImportReport, () => IsRoot && !IsForging);
        // The CodeInput setter refreshes this command on every edit.
        ImportCodeCommand = new RelayCommand(ImportCode, () => IsReseller && CodeInput.Trim().Length > 0);
        // Offset 0 is the month of the session's Today, and -1 is the month before it.
        ExportCurrentReportCommand = new RelayCommand(() => ExportReport(0), () => IsReseller);
        ExportPreviousReportCommand = new RelayCommand(() => ExportReport(-1), () => IsReseller);
        LockCommand = new RelayCommand(() => _access.Close());

        // Rebuild runs once straight away, so the page matches the session that is open at
        // construction time.
        _access.Changed += Rebuild;
        Rebuild();
    }

    /// <summary>Raised when the forging begins, so the shell can play the run.</summary>
    public event Action<TerminalRun>? RunStarted;

    public string Key => PageKey;
    public ObservableCollection<TermOption> Terms { get; } = new();
    /// <summary>
    /// Localized once at construction. The first entry is the default payment method for a
    /// reseller.
    /// </summary>
    public IReadOnlyList<string> PaymentOptions { get; } =
    [
        UiText.Get("Keygen.Payment.PayPal"),
        UiText.Get("Keygen.Payment.Transfer"),
        UiText.Get("Keygen.Payment.Card"),
        UiText.Get("Keygen.Payment.Cash"),
        UiText.Get("Keygen.Payment.Crypto"),
        UiText.Get("Keygen.Payment.Other"),
    ];
    /// <summary>
    /// Holds only the keys from the last forge. It is cleared before each forge and before each
    /// certificate or report run.
    /// </summary>
    public ObservableCollection<ForgedKeyViewModel> Results { get; } = new();

    /// <summary>Conditions that deserve attention — nothing when all is well.</summary>
    public ObservableCollection<AlertViewModel> Alerts { get; } = new();

    // ==================================================================== sales board (admin)

    /// <summary>The period the figures below cover, named in the current culture.</summary>
    public string MonthTitle { get; private set; } = string.Empty;
    /// <summary>
    /// The reseller's figures for the month. Their setters do not notify, so LoadBoard raises them
    /// by name after it writes them.
    /// </summary>
    public string KpiSales { get; private set; } = "0";
    public string KpiRevenue { get; private set; } = Money(0);
    public string KpiPublisher { get; private set; } = Money(0);
    public string KpiReseller { get; private set; } = Money(0);
    public string KpiPending { get; private set; } = "0";
    public ObservableCollection<SaleLineViewModel> Sales { get; } = new();
    public ObservableCollection<HistoryKeyViewModel> History { get; } = new();

    /// <summary>The fleet of sub-vendors: health, declared revenue and the remittance due.</summary>
    public ObservableCollection<ResellerRowViewModel> Resellers { get; } = new();

    /// <summary>Monthly reports received and verified, most recent first.</summary>
    public ObservableCollection<ReportRowViewModel> Reports { get; } = new();

    /// <summary>How many sub-vendors are currently active.</summary>
    public string KpiResellers { get; private set; } = "0";

    /// <summary>Total revenue declared by sub-vendors, all reports confounded.</summary>
    public string KpiDeclared { get; private set; } = Money(0);

    /// <summary>Publisher commission not yet remitted.</summary>
    public string KpiDue { get; private set; } = Money(0);

    /// <summary>Commission already remitted.</summary>
    public string KpiReceived { get; private set; } = Money(0);

    /// <summary>Anomalies on the last checked report, for the on-screen display.</summary>
    public ObservableCollection<string> ReportAnomalies { get; } = new();

    // ---------------------------------------------------------------- session

    private KeygenSession? Session => _access.Session;

    /// <summary>
    /// Both role flags are false when there is no session or the role is any other value.
    /// </summary>
    public bool IsRoot => _access.Role == KeygenRole.Root;

    public bool IsReseller => _access.Role == KeygenRole.Reseller;

    /// <summary>The role name shown in the prompt.</summary>
    public string RoleBadge => IsRoot ? "ROOT" : IsReseller ? "SUDO" : string.Empty;

    /// <summary>
    /// The reseller line falls back to empty text where the session has no name or key id.
    /// </summary>
    public string IdentityLine => Session switch
    {
        { Role: KeygenRole.Root } => UiText.Get("Keygen.IdentityRoot"),
        { Role: KeygenRole.Reseller } s => UiText.Format("Keygen.IdentitySudo", s.ResellerName ?? string.Empty, s.ResellerKeyId ?? string.Empty),
        _ => string.Empty,
    };

    /// <summary>
    /// With no role the badge is empty, so the prompt starts with the at sign.
    /// </summary>
    public string Prompt => RoleBadge.ToLowerInvariant() + "@galroza-forge";

    // ----------------------------------------------------------------- form

    public TermOption? SelectedTerm { get => _selectedTerm; private set { if (Set(ref _selectedTerm, value)) { Raise(nameof(IsCustomTerm)); if (IsReseller && value?.Days is { } d) { var floor = ResellerPricing.MinimumCents(d); if (ParsePrice() is not int p || p < floor) Price = MoneyInput(floor); } RaiseForm(); } } }
    public bool IsCustomTerm => SelectedTerm?.IsCustom ?? false;
    /// <summary>
    /// Editing the count or the custom days clears Error and re-raises the derived summary, floor
    /// and share texts.
    /// </summary>
    public string CustomDays { get => _customDays; set { if (Set(ref _customDays, value ?? string.Empty)) RaiseForm(); } }
    public string Count { get => _count; set { if (Set(ref _count, value ?? string.Empty)) RaiseForm(); } }
    /// <summary>
    /// Passed to Forge only for root and ignored for a reseller.
    /// </summary>
    public string Note { get => _note; set => Set(ref _note, value ?? string.Empty); }

    /// <summary>Who buys the key, entered by the intendant before forging (never required by root).</summary>
    public string Client { get => _client; set { if (Set(ref _client, value ?? string.Empty)) Error = null; } }

    /// <summary>How the client paid. Free text — the vault records what it is told.</summary>
    public string Payment { get => _payment; set { if (Set(ref _payment, value ?? string.Empty)) Error = null; } }

    /// <summary>What the client pays for each key, in euros as the intendant types it.</summary>
    public string Price { get => _price; set { if (Set(ref _price, value ?? string.Empty)) RaiseForm(); } }

    /// <summary>
    /// When true, a reseller's sale is booked as Paid. Otherwise it is booked as Pending. It is
    /// cleared after each successful forge.
    /// </summary>
    public bool AlreadyPaid { get => _alreadyPaid; set => Set(ref _alreadyPaid, value); }

    /// <summary>The floor the selected term imposes, or empty when there is no floor to show.</summary>
    public string MinimumText => SelectedTerm?.Days is { } days && IsReseller
        ? UiText.Format("Keygen.Minimum", Money(ResellerPricing.MinimumCents(days)))
        : string.Empty;

    /// <summary>Revenue and the two shares for the count now composed — the 30 % said plainly.</summary>
    public string ShareText => ParsePrice() is { } price && ParseCount() is { } count
        ? UiText.Format("Keygen.Share", Money(price * count), 30, Money(ResellerPricing.PublisherCents(price) * count), Money(ResellerPricing.ResellerCents(price) * count))
        : UiText.Get("Keygen.PriceInvalid");

    /// <summary>
    /// False for root, for terms without a length (lifetime and custom), and while the price does
    /// not parse.
    /// </summary>
    public bool PriceBelowMinimum => IsReseller && SelectedTerm?.Days is { } days && ParsePrice() is { } price && price < ResellerPricing.MinimumCents(days);

    /// <summary>
    /// A count of exactly 1 selects the singular text. An invalid count or custom length shows the
    /// invalid summary instead.
    /// </summary>
    public string Summary => ParseCount() is { } count && ParseTerm(out var days)
        ? UiText.Format(count == 1 ? "Keygen.SummaryOne" : "Keygen.Summary", count, TermLabel(days), 3)
        : UiText.Get("Keygen.SummaryInvalid");

    /// <summary>
    /// Cleared by any form edit through RaiseForm, and also by changes to the client or the
    /// payment.
    /// </summary>
    public string? Error { get => _error; private set => Set(ref _error, value); }
    /// <summary>
    /// Each change re-evaluates every command's enabled state, so buttons go grey while a run
    /// plays.
    /// </summary>
    public bool IsForging { get => _isForging; private set { if (Set(ref _isForging, value)) Refresh(); } }
    /// <summary>
    /// Counts the keys currently in Results.
    /// </summary>
    public string ResultsHeader => UiText.Format("Keygen.ResultsHeader", Results.Count);

    // ------------------------------------------------- certificate and quotas

    public string WeekQuotaText => QuotaText(7);
    /// <summary>
    /// The three quota windows are 7, 15 and 30 days, the same lengths as the reseller's terms.
    /// </summary>
    public string HalfQuotaText => QuotaText(15);
    public string MonthQuotaText => QuotaText(30);
    public double WeekQuotaFraction => QuotaFraction(7);
    public double HalfQuotaFraction => QuotaFraction(15);
    public double MonthQuotaFraction => QuotaFraction(30);

    /// <summary>
    /// Shows the certificate's id, kind and end date when there is one. A reseller without a
    /// certificate gets a warning line. Root, or no session, gets empty text.
    /// </summary>
    public string CertificateLine => Session is not { } s
        ? string.Empty
        : s.Certificate is { } cert
            ? UiText.Format("Keygen.CertificateLine", cert.Id, UiText.Get($"Keygen.Kind.{cert.Kind}"), cert.ValidUntil.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture))
            : s.Role == KeygenRole.Reseller
                ? UiText.Get("Keygen.NoCertificateLine")
                : string.Empty;

    /// <summary>
    /// Re-raised by LoadBoard and ImportCode after anything that can change the certificate.
    /// </summary>
    public bool HasCertificate => Session?.Certificate is not null;

    /// <summary>The two fast reports: this month's figures, then last month's.</summary>
    public string CurrentReportLabel => Session is not { } s ? string.Empty : UiText.Format("Keygen.ReportOf", MonthLabel(s.Today.Year, s.Today.Month));

    /// <summary>
    /// AddMonths(-1) crosses the year boundary, so in January this names December of the previous
    /// year.
    /// </summary>
    public string PreviousReportLabel => Session is not { } s ? string.Empty
        : UiText.Format("Keygen.ReportOf", MonthLabel(s.Today.AddMonths(-1).Year, s.Today.AddMonths(-1).Month));

    /// <summary>
    /// Editing the input clears the last import message and re-checks whether the import button is
    /// enabled.
    /// </summary>
    public string CodeInput { get => _codeInput; set { if (Set(ref _codeInput, value ?? string.Empty)) { CodeMessage = null; ImportCodeCommand.Refresh(); } } }
    public string? CodeMessage { get => _codeMessage; private set => Set(ref _codeMessage, value); }
    public Tone CodeTone { get => _codeTone; private set => Set(ref _codeTone, value); }

    /// <summary>
    /// Editing the name clears the creation error and re-checks the create command.
    /// </summary>
    public string ResellerName { get => _resellerName; set { if (Set(ref _resellerName, value ?? string.Empty)) { ResellerError = null; CreateResellerCommand.Refresh(); } } }
    public string ResellerWeekQuota { get => _resellerWeekQuota; set => Set(ref _resellerWeekQuota, value ?? string.Empty); }
    public string ResellerHalfQuota { get => _resellerHalfQuota; set => Set(ref _resellerHalfQuota, value ?? string.Empty); }
    public string ResellerMonthQuota { get => _resellerMonthQuota; set => Set(ref _resellerMonthQuota, value ?? string.Empty); }
    public string? ResellerError { get => _resellerError; private set => Set(ref _resellerError, value); }

    /// <summary>The one chance to read the passphrase aloud; nothing ever shows it again.</summary>
    public string? CreatedPassphrase { get => _createdPassphrase; private set => Set(ref _createdPassphrase, value); }
    /// <summary>
    /// The sub-vendor the passphrase was created for. It is cleared together with the passphrase.
    /// </summary>
    public string? CreatedFor { get => _createdFor; private set => Set(ref _createdFor, value); }

    /// <summary>The latest certificate or renewal code, to read over or copy.</summary>
    public string? GeneratedCode { get => _code; private set => Set(ref _code, value); }
    public string? GeneratedCodeTitle { get => _codeTitle; private set => Set(ref _codeTitle, value); }
    public string? ReportMessage { get => _reportMessage; private set => Set(ref _reportMessage, value); }
    public Tone ReportTone { get => _reportTone; private set => Set(ref _reportTone, value); }

    // ------------------------------------------------------------- commands

    public RelayCommand ForgeCommand { get; }
    public RelayCommand CopyAllCommand { get; }
    public RelayCommand ExportCommand { get; }
    public RelayCommand CreateResellerCommand { get; }
    public RelayCommand CopyPassphraseCommand { get; }
    public RelayCommand DismissPassphraseCommand { get; }
    public RelayCommand CopyCodeCommand { get; }
    public RelayCommand DismissCodeCommand { get; }
    public RelayCommand ImportReportCommand { get; }
    public RelayCommand ImportCodeCommand { get; }
    public RelayCommand ExportCurrentReportCommand { get; }
    public RelayCommand ExportPreviousReportCommand { get; }
    public RelayCommand LockCommand { get; }

    // ------------------------------------------------------------- behavior

    public void Update(MachineState state) => LoadBook();

    /// <summary>Reveals a key as its sign-off confirms it, never all at once before that.</summary>
    public void Reveal(int index)
    {
        // Indexes outside Results are ignored, so an index from a stale run cannot throw.
        if (index >= 0 && index < Results.Count) Results[index].IsRevealed = true;
    }

    /// <summary>The forging is done: reveal whatever has not been shown yet.</summary>
    public void Finish()
    {
        // Clearing IsForging here re-enables the commands through the IsForging setter.
        foreach (var key in Results) key.IsRevealed = true;
        IsForging = false;
    }

    // --------------------------------------------------------------- helpers

    public static string TermLabel(int? days) => days is null ? UiText.Get("Keygen.Term.LifetimeShort") : UiText.Format("Keygen.Term.Days", days.Value);

    /// <summary>An amount in cents, written in the current culture.</summary>
    public static string Money(long cents) => ((decimal)cents / 100m).ToString("N2", CultureInfo.CurrentCulture) + '\u00A0' + '€';

    /// <summary>The period a report or a certificate covers, named in the current culture.</summary>
    public static string MonthLabel(int year, int month) =>
        new DateTime(year, month, 1).ToString("MMMM yyyy", CultureInfo.CurrentCulture).ToUpper(CultureInfo.CurrentCulture);

    /// <summary>
    /// Puts the text on the clipboard, then shows a toast with the given message.
    /// </summary>
    public static void Copy(IUserInteraction ui, string text, string message)
    {
        ui.CopyText(text);
        ui.Notify(new Toast(UiText.Get("Keygen.CopiedTitle"), message, Tone.Accent, "⧉"));
    }

    /// <summary>The price as the intendant reads it back — two decimals, never a trailing euro sign.</summary>
    private static string MoneyInput(int cents) => ((decimal)cents / 100m).ToString("0.00", CultureInfo.CurrentCulture);

    /// <summary>
    /// Runs at construction and on each access change, and puts every piece of transient page state
    /// back to its start.
    /// </summary>
    private void Rebuild()
    {
        Terms.Clear();
        if (IsRoot)
        {
            // Root gets six choices: five fixed terms, including lifetime (no length), and a
            // custom term whose length comes from CustomDays.
            AddTerm("trial", "Keygen.Term.Trial", 3);
            AddTerm("week", "Keygen.Term.Week", 7);
            AddTerm("half", "Keygen.Term.HalfMonth", 15);
            AddTerm("month", "Keygen.Term.Month", 30);
            AddTerm("lifetime", "Keygen.Term.Lifetime", null);
            Terms.Add(new TermOption("custom", UiText.Get("Keygen.Term.Custom"), null, true, Select));
        }
        else if (IsReseller)
        {
            // A reseller can only sell terms with a length, so the price floor always applies to
            // them.
            AddTerm("week", "Keygen.Term.Week", 7);
            AddTerm("half", "Keygen.Term.HalfMonth", 15);
            AddTerm("month", "Keygen.Term.Month", 30);
            Payment = PaymentOptions[0];
        }

        // Writing the field directly, so the setter does not run, makes the next Select always
        // count as a change. Emptying Price first means a reseller's price is then set to the
        // floor of the default term.
        _selectedTerm = null;
        Price = string.Empty;
        // The default term is lifetime for root and a month for a reseller. No term is selected
        // when the session has neither role.
        if (Terms.Count > 0) Select(IsRoot ? Terms.First(t => t.Key == "lifetime") : Terms.First(t => t.Key == "month"));
        Results.Clear();
        CreatedPassphrase = null;
        CreatedFor = null;
        GeneratedCode = null;
        GeneratedCodeTitle = null;
        ReportMessage = null;
        ReportAnomalies.Clear();
        CodeMessage = null;
        Error = null;
        IsForging = false;

        // Re-raises the role-dependent texts, which have no backing fields to notify from.
        foreach (var name in new[] { nameof(IsRoot), nameof(IsReseller), nameof(RoleBadge), nameof(IdentityLine), nameof(Prompt), nameof(ResultsHeader), nameof(CurrentReportLabel), nameof(PreviousReportLabel) })
        { Raise(name); }
        // The ledger reload comes before Refresh, so command states are evaluated once the page is
        // fully rebuilt.
        LoadBook();
        Refresh();
    }

    /// <summary>
    /// Builds a fixed, non-custom term whose label is looked up by its localization key.
    /// </summary>
    private void AddTerm(string key, string label, int? days) =>
        Terms.Add(new TermOption(key, UiText.Get(label), days, false, Select));

    /// <summary>
    /// Marks exactly one option as selected by reference, then routes the choice through the
    /// SelectedTerm setter and its price-floor logic.
    /// </summary>
    private void Select(TermOption option)
    {
        foreach (var term in Terms) term.IsSelected = ReferenceEquals(term, option);
        SelectedTerm = option;
    }

    /// <summary>
    /// Called whenever a form input changes, so a stale error never outlives the edit that prompted
    /// it.
    /// </summary>
    private void RaiseForm()
    {
        Error = null;
        Raise(nameof(Summary));
        Raise(nameof(MinimumText));
        Raise(nameof(ShareText));
        Raise(nameof(PriceBelowMinimum));
    }

    /// <summary>
    /// All five collections are cleared first, so with no session the page shows nothing. Root gets
    /// the supervision view and any other role gets the reseller board.
    /// </summary>
    private void LoadBook()
    {
        History.Clear();
        Resellers.Clear();
        Reports.Clear();
        Sales.Clear();
        Alerts.Clear();
        if (Session is not { } session) return;

        if (session.Role == KeygenRole.Root) { LoadSupervision(session); return; }

        LoadBoard(session);
    }

    /// <summary>The root's book: revenue, health, and what is owed.</summary>
    private void LoadSupervision(KeygenSession session)
    {
        var ledger = session.Ledger;
        var today = session.Today;

        // Only keys issued by ROOT, taking the last 40 in the ledger's order, with the last one
        // first.
        foreach (var key in ledger.Keys.Where(k => k.Issuer == "ROOT").Reverse().Take(HistoryLength))
            History.Add(new HistoryKeyViewModel(key, _ui));

        var certificates = ledger.Certificates;
        var reports = ledger.Reports;
        foreach (var reseller in ledger.Resellers.Reverse())
        {
            // The sub-vendor's coverage end is the latest ValidUntil among its certificates,
            // matched on key id without regard to case. It falls back to the creation date when it
            // has no certificate.
            var renewed = certificates.Where(c => string.Equals(c.KeyId, reseller.KeyId, StringComparison.OrdinalIgnoreCase))
                .Select(c => c.ValidUntil).DefaultIfEmpty(reseller.CreatedOn).Max();
            // Months are ranked as Year*12+Month, so December of one year (Y*12+12) ranks below
            // January of the next (Y*12+13). The result is null when the sub-vendor has never
            // reported.
            var latest = reports.Where(r => string.Equals(r.KeyId, reseller.KeyId, StringComparison.OrdinalIgnoreCase))
                .MaxBy(r => r.Year * 12 + r.Month);
            // The row receives Renew and Reset as callbacks, so its buttons lead into SignCode.
            Resellers.Add(new ResellerRowViewModel(reseller, renewed, latest, today, Renew, Reset));
        }

        // Newest period first. Within one month, rows are sorted by the sub-vendor's name in the
        // current culture.
        foreach (var report in reports.OrderByDescending(r => r.Year * 12 + r.Month).ThenBy(r => r.ResellerName, StringComparer.CurrentCulture))
            Reports.Add(new ReportRowViewModel(report, ToggleCommission));

        var active = Resellers.Count(r => r.IsActive);
        KpiResellers = active.ToString(CultureInfo.CurrentCulture);
        // Declared revenue sums all reports. The commission is split into due and received by each
        // report's CommissionReceived flag.
        KpiDeclared = Money(reports.Sum(r => r.PriceCents));
        KpiDue = Money(reports.Where(r => !r.CommissionReceived).Sum(r => r.PublisherCents));
        KpiReceived = Money(reports.Where(r => r.CommissionReceived).Sum(r => r.PublisherCents));
        foreach (var name in new[] { nameof(KpiResellers), nameof(KpiDeclared), nameof(KpiDue), nameof(KpiReceived) })
        { Raise(name); }

        // Every report whose commission is not yet received counts as due, whatever its age.
        var overdue = reports.Where(r => !r.CommissionReceived).ToList();
        if (overdue.Count > 0)
            Alerts.Add(new AlertViewModel(Tone.Warning, UiText.Format("Keygen.Alert.Due", overdue.Count, Money(overdue.Sum(r => r.PublisherCents)))));
        foreach (var reseller in Resellers.Where(r => !r.IsActive))
            Alerts.Add(new AlertViewModel(Tone.Info, UiText.Format("Keygen.Alert.Expired", reseller.Name)));
        // Raises one error alert that counts the reports with at least one anomaly.
        if (reports.Any(r => r.Anomalies > 0))
            Alerts.Add(new AlertViewModel(Tone.Error, UiText.Format("Keygen.Alert.Anomalies", reports.Count(r => r.Anomalies > 0))));
    }

    /// <summary>The intendant's book of account: the sales of the month, and what he is owed.</summary>
    private void LoadBoard(KeygenSession session)
    {
        var today = session.Today;
        // This reseller's keys, matched on the reseller key id without regard to case.
        var mine = session.Ledger.Keys
            .Where(k => string.Equals(k.ResellerKeyId, session.ResellerKeyId, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Every sale, most recent first, whatever the month.
        foreach (var key in mine
            .OrderByDescending(k => k.IssuedOn)
            .ThenByDescending(k => k.Sequence)
            .Take(SalesLength))
            Sales.Add(new SaleLineViewModel(key, _ui, ToggleSale));

        // The month's figures cover this month's sales alone; pending sales are counted whatever the month.
        var month = mine.Where(k => k.IssuedOn.Year == today.Year && k.IssuedOn.Month == today.Month).ToList();
        // A key without a price counts as zero. The sums are taken as long so that many large
        // prices cannot overflow an int.
        var revenue = month.Sum(k => (long)(k.PriceCents ?? 0));
        // The publisher share is computed for each key and then summed, and the reseller's part is
        // whatever remains of the revenue.
        var share = month.Sum(k => (long)ResellerPricing.PublisherCents(k.PriceCents ?? 0));
        MonthTitle = UiText.Format("Keygen.MonthTitle", MonthLabel(today.Year, today.Month));
        KpiSales = month.Count.ToString(CultureInfo.CurrentCulture);
        KpiRevenue = Money(revenue);
        KpiPublisher = Money(share);
        KpiReseller = Money(revenue - share);
        // Pending sales are counted from every month, not just the current one.
        var pending = mine.Where(k => k.Status == SaleStatus.Pending).ToList();
        KpiPending = pending.Count.ToString(CultureInfo.CurrentCulture);
        // None of these properties notify when written, so each is raised by name here, including
        // the certificate and quota texts.
        foreach (var name in new[] { nameof(MonthTitle), nameof(KpiSales), nameof(KpiRevenue), nameof(KpiPublisher), nameof(KpiReseller), nameof(KpiPending), nameof(CertificateLine), nameof(HasCertificate), nameof(WeekQuotaText), nameof(HalfQuotaText), nameof(MonthQuotaText), nameof(WeekQuotaFraction), nameof(HalfQuotaFraction), nameof(MonthQuotaFraction), nameof(CurrentReportLabel), nameof(PreviousReportLabel) })
        { Raise(name); }

        // What deserves a glance, in the order it would be acted on.
        if (session.Certificate is null)
            Alerts.Add(new AlertViewModel(Tone.Error, UiText.Format("Keygen.Alert.NoCertificate", (session.CoveredUntil ?? today).ToString("dd/MM/yyyy", CultureInfo.CurrentCulture))));
        else if (session.CoveredUntil is { } end && end.DayNumber - today.DayNumber < EndOfMonthAlertDays)
            Alerts.Add(new AlertViewModel(Tone.Warning, UiText.Format("Keygen.Alert.EndOfMonth", end.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture), MonthLabel(today.Year, today.Month))));
        // Only pending sales older than PendingAlertDays are counted.
        var unpaid = pending.Count(k => today.DayNumber - k.IssuedOn.DayNumber > PendingAlertDays);
        if (unpaid > 0) Alerts.Add(new AlertViewModel(Tone.Warning, UiText.Format("Keygen.Alert.Pending", unpaid, PendingAlertDays)));
        foreach (var days in new[] { 7, 15, 30 })
        {
            var quota = session.Quota(days);
            // Integer arithmetic tests whether 80 % of the quota is used. For example, with Limit
            // 15, Used 12 gives 60 >= 60 and alerts, while Used 11 gives 55 < 60 and does not. The
            // tone turns to error once nothing remains.
            if (quota is not null && quota.Limit > 0 && quota.Used * 5 >= quota.Limit * 4)
                Alerts.Add(new AlertViewModel(quota.Remaining == 0 ? Tone.Error : Tone.Accent, UiText.Format("Keygen.Alert.Quota", TermLabel(days), quota.Used, quota.Limit)));
        }
        // Reminds the reseller of the publisher's share for the month whenever it is above zero.
        if (share > 0) Alerts.Add(new AlertViewModel(Tone.Accent, UiText.Format("Keygen.Alert.Share", Money(share), MonthLabel(today.Year, today.Month))));
    }

    private string QuotaText(int days)
    {
        var quota = Session?.Quota(days);
        // A dash is shown when there is no session or no quota for that window.
        return quota is null ? "—" : UiText.Format("Keygen.QuotaValue", quota.Used, quota.Limit);
    }

    private double QuotaFraction(int days)
    {
        var quota = Session?.Quota(days);
        // A missing quota or a limit of zero or less gives 0. Otherwise Used/Limit is clamped to
        // the range 0 to 1, so 12 of 15 gives 0.8 and an overrun still shows a full bar.
        return quota is null || quota.Limit <= 0 ? 0 : Math.Clamp((double)quota.Used / quota.Limit, 0, 1);
    }

    // ------------------------------------------------------------- parsing

    private int? ParseCount()
    {
        // Returns null for text that does not parse as an integer or falls outside 1..100. Forge
        // then shows the error that names the maximum of 100.
        return int.TryParse(Count.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var n) && n is >= 1 and <= 100 ? n : null;
    }

    /// <summary>Euros typed by hand, in the session's culture (French uses the comma) or invariant.</summary>
    private int? ParsePrice()
    {
        // A typed euro sign and the spaces around it are dropped before parsing.
        var text = Price.Trim().Replace("€", string.Empty, StringComparison.Ordinal).Trim();
        // The current culture is tried first, then the invariant culture, so "15,50" parses in
        // French and "15.50" still parses through the invariant culture.
        var separated = decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out var amount)
            || decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out amount);
        if (!separated) return null;
        // Rounds to whole cents away from zero, so 12.345 becomes 1234.5 and then 1235. Anything
        // negative or above 65535 cents is rejected with null.
        var cents = decimal.Round(amount * 100m, MidpointRounding.AwayFromZero);
        return cents is >= 0 and <= ushort.MaxValue ? (int)cents : null;
    }

    /// <summary>True when the term is valid; <paramref name="days"/> then holds its length, or null for lifetime.</summary>
    private bool ParseTerm(out int? days)
    {
        days = null;
        var term = SelectedTerm;
        if (term is null) return false;
        // A fixed term returns its own length, which is null for lifetime.
        if (!term.IsCustom) { days = term.Days; return true; }
        // The assignment inside the condition stores n in days and is always true, so the result
        // rests on the 1..3650 range check.
        return int.TryParse(CustomDays.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var n)
            && n is >= 1 and <= 3650 && (days = n) is not null;
    }

    // ----------------------------------------------------------- forging

    private void Forge()
    {
        // Validation runs in order: count, then term, then (for a reseller only) price. The first
        // failure sets Error and stops the forge.
        if (Session is not { } session) return;
        if (ParseCount() is not { } count) { Error = UiText.Format("Keygen.CountInvalid", 100); return; }
        if (!ParseTerm(out var days)) { Error = UiText.Format("Keygen.DaysInvalid", 3650); return; }

        SaleDetails? details = null;
        if (IsReseller)
        {
            if (ParsePrice() is not { } price) { Error = UiText.Get("Keygen.PriceInvalid"); return; }
            // The client and payment texts go into the sale as typed. AlreadyPaid decides between
            // a Paid and a Pending sale.
            details = new SaleDetails(Client, Payment, price,
                AlreadyPaid ? SaleStatus.Paid : SaleStatus.Pending);
        }

        ForgeResult result;
        try
        {
            // Only root passes the note, and only a reseller passes sale details.
            result = session.Forge(days, count, IsRoot ? Note : null, details);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Error = UiText.Format("Keygen.BookFailed", ex.Message);
            return;
        }

        if (result.Refusal != KeygenRefusal.None)
        {
            // A quota refusal names what remains of that term's quota, and a price refusal names
            // the term's floor. Any other refusal, or one with no term length, is looked up by its
            // enum name.
            var reason = result.Refusal switch
            {
                KeygenRefusal.QuotaReached when days is int term && session.Quota(term) is { } status
                    => UiText.Format("Keygen.Refusal.QuotaReachedLeft", status.Remaining, TermLabel(term)),
                KeygenRefusal.PriceTooLow when days is int term
                    => UiText.Format("Keygen.Refusal.PriceTooLowMinimum", Money(ResellerPricing.MinimumCents(term))),
                _ => UiText.Get($"Keygen.Refusal.{result.Refusal}"),
            };
            Error = reason;
            return;
        }

        Error = null;
        // After a sale the client and paid flag are reset for the next buyer. The payment method
        // is kept.
        if (IsReseller) { Client = string.Empty; AlreadyPaid = false; }
        Results.Clear();
        foreach (var key in result.Keys) Results.Add(new ForgedKeyViewModel(key, _ui));
        Raise(nameof(ResultsHeader));
        // The ledger is reloaded before the run starts, so the board already counts the new sale.
        LoadBook();
        // IsForging must be true before RunStarted fires. It stays true until Finish, which keeps
        // the commands disabled while the run plays.
        IsForging = true;
        RunStarted?.Invoke(ForgeRun(session, days, result.Keys));
    }

    /// <summary>The forging as the shell plays it, signing by signing.</summary>
    private TerminalRun ForgeRun(KeygenSession session, int? days, IReadOnlyList<ForgedKey> keys)
    {
        // Lifetime is written as such. Other terms are written as a day count, for example "30d".
        var term = days is null ? "lifetime" : $"{days}d";
        // A run signed under a certificate shows the certificate id and the first key's price as
        // invariant euros, for example 1550 cents as "15.50". A run without a certificate is
        // marked as root.
        var command = $"galroza-forge issue --term {term} --count {keys.Count}"
            + (session.Certificate is { } signer ? " --cert " + signer.Id + " --price " + (keys[0].Info.PriceCents.GetValueOrDefault() / 100m).ToString("0.00", CultureInfo.InvariantCulture) : " --root");
        var lines = new List<TerminalLine>();
        if (session.Certificate is { } cert)
        {
            lines.Add(new TerminalLine(TerminalTone.Step, "chain", UiText.Format("Keygen.Trace.Chain", cert.Id), "ROOT ✓"));
            var price = keys[0].Info.PriceCents.GetValueOrDefault();
            // The price line needs a term length. The reseller term list built in Rebuild only
            // offers terms that have one.
            lines.Add(new TerminalLine(TerminalTone.Step, "price", UiText.Format("Keygen.Trace.Price", Money(ResellerPricing.MinimumCents(days!.Value))),
                UiText.Format("Keygen.Trace.PriceValue", Money(price), Money(ResellerPricing.PublisherCents(price)))));
        }

        // Each key produces eight lines: a header, the entropy or derived serial, the payload, the
        // digest, the r and s signature halves, the encoded text and a verify line.
        for (var index = 0; index < keys.Count; index++)
        {
            var key = keys[index];
            var trace = key.Trace;
            // Shows the first 8 characters of the serial.
            lines.Add(new TerminalLine(TerminalTone.Header, $"KEY {index + 1}/{keys.Count}", TermLabel(key.Info.DurationDays), key.Info.Serial[..8]));
            lines.Add(key.Info.Issuer == LicenseIssuer.Publisher
                ? new TerminalLine(TerminalTone.Step, "entropy", UiText.Get("Keygen.Trace.Entropy"), trace.Entropy, true)
                : new TerminalLine(TerminalTone.Step, "serial", UiText.Format("Keygen.Trace.Derived", key.Info.Sequence ?? 0), trace.Entropy, true));
            lines.Add(new TerminalLine(TerminalTone.Step, "payload", UiText.Format("Keygen.Trace.Payload", key.Info.IssuedOn.ToString("dd/MM", CultureInfo.CurrentCulture)), trace.Payload, true));
            lines.Add(new TerminalLine(TerminalTone.Step, "sha-256", "GALROZA-KEY-2 ‖ payload", trace.Digest, true));
            lines.Add(new TerminalLine(TerminalTone.Step, "ecdsa-p256", "r", trace.SignatureR, true));
            lines.Add(new TerminalLine(TerminalTone.Step, string.Empty, "s", trace.SignatureS, true));
            lines.Add(new TerminalLine(TerminalTone.Step, "base32", UiText.Format("Keygen.Trace.Base32", trace.Characters), Shorten(key.Text)));
            // Each key is checked again with the access public key. It passes only when it
            // verifies and its serial matches the one it was forged with.
            var confirmed = LicenseKey.Verify(key.Text, _access.PublicKey) is { } verified && verified.Serial == key.Info.Serial;
            // The verify line carries the key's index.
            lines.Add(new TerminalLine(confirmed ? TerminalTone.Ok : TerminalTone.Error, "verify", UiText.Get("Keygen.Trace.Verify"), confirmed ? "OK" : UiText.Get("Keygen.Trace.Failed"), false, index));
        }

        // A single key selects the singular completion text.
        return new TerminalRun(command, lines, keys.Count, UiText.Format(keys.Count == 1 ? "Keygen.Trace.DoneOne" : "Keygen.Trace.Done", keys.Count));
    }

    /// <summary>How a certificate's signature is shown — shared by its issue and its import.</summary>
    private static List<TerminalLine> CertificateLines(ResellerCertificate certificate, string header, string name) => new()
    {
        new TerminalLine(TerminalTone.Header, header, name, certificate.Id),
        new TerminalLine(TerminalTone.Step, "pubkey", "ecdsa-p256 · x ‖ y", certificate.PublicPoint, true),
        new TerminalLine(TerminalTone.Step, "cert", UiText.Format("Keygen.Trace.Cert", certificate.ValidFrom.ToString("dd/MM", CultureInfo.CurrentCulture), certificate.ValidUntil.ToString("dd/MM", CultureInfo.CurrentCulture), certificate.WeekQuota, certificate.HalfMonthQuota, certificate.MonthQuota), Convert.ToHexString(certificate.Encode().AsSpan(0, 20)), true),
        new TerminalLine(TerminalTone.Step, "sha-256", "GALROZA-CERT-1 ‖ cert", certificate.Digest, true),
        new TerminalLine(TerminalTone.Step, "ecdsa-p256", UiText.Get("Keygen.Trace.RootSigns"), certificate.SignatureHex[..64], true),
        new TerminalLine(TerminalTone.Step, string.Empty, "s", certificate.SignatureHex[64..], true),
    };

    private void Export()
    {
        // The default file name carries the local date and time down to the minute.
        var name = $"cles-galroza-{DateTime.Now:yyyyMMdd-HHmm}.txt";
        var path = _ui.AskSavePath(name, UiText.Get("Keygen.ExportFilter"));
        if (path is null) return;

        // Each key becomes a line with the serial, then term and price padded to 10 characters,
        // then the deadline. The key text follows, then a blank line.
        var text = string.Join(Environment.NewLine, Results.Select(r => $"{r.Serial}  {r.Term,-10}  {r.Price,-10}  {r.Deadline}{Environment.NewLine}{r.Text}{Environment.NewLine}"));
        Write(path, text, "Keygen.ExportedTitle");
    }

    /// <summary>
    /// Writes the file and shows a toast with its name. File errors are shown as a message, and
    /// other exceptions are not caught.
    /// </summary>
    private void Write(string path, string text, string titleKey)
    {
        try
        {
            File.WriteAllText(path, text);
            _ui.Notify(new Toast(UiText.Get(titleKey), Path.GetFileName(path), Tone.Success, "✓"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _ui.ShowMessage(UiText.Get("Keygen.ExportFailed"), ex.Message, Tone.Error);
        }
    }

    /// <summary>Records a done deal as paid, or puts it back, without forging anything.</summary>
    private void ToggleSale(LedgerKey key)
    {
        if (Session is not { } session) return;
        try
        {
            // A Paid sale goes back to Pending, and any other status becomes Paid.
            session.Ledger.SetStatus(key.Serial,
                key.Status == SaleStatus.Paid ? SaleStatus.Pending : SaleStatus.Paid);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _ui.ShowMessage(UiText.Get("Keygen.ExportFailed"), ex.Message, Tone.Error);
            return;
        }

        // Reloads the book only after a successful write, so the figures and alerts follow the new
        // status.
        LoadBook();
    }

    /// <summary>Asks where to save the signed report of a month, then writes it.</summary>
    private void ExportReport(int monthOffset)
    {
        // Ignored unless the session is a reseller's.
        if (Session is not { } session || session.Role != KeygenRole.Reseller) return;

        // The period is the session's Today shifted by the offset, so only its year and month are
        // used.
        var period = session.Today.AddMonths(monthOffset);
        // Any character that is invalid in a file name becomes an underscore. A fixed fallback
        // name is used when the session has no reseller name.
        var vendor = string.Concat((session.ResellerName ?? "revendeur")
            .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        var name = $"rapport-{vendor}-{period:yyyy-MM}.arxreport";
        var path = _ui.AskSavePath(name, UiText.Get("Keygen.ReportFilter"));
        if (path is null) return;
        Write(path, session.ExportReport(period.Year, period.Month), "Keygen.ReportExported");
    }

    private void ImportCode()
    {
        if (Session is not { } session || session.Role != KeygenRole.Reseller) return;
        // Every outcome is shown by its enum name, with a success tone only for Imported.
        var result = session.ImportCode(CodeInput);
        CodeTone = result == CodeImport.Imported ? Tone.Success : Tone.Error;
        CodeMessage = UiText.Get($"Keygen.Code.{result}");
        if (result == CodeImport.Imported)
        {
            // The field is written directly, because the CodeInput setter would erase the message
            // that was just set.
            _codeInput = string.Empty;
            Raise(nameof(CodeInput));
            ImportCodeCommand.Refresh();
            // The run is played only when the session holds a certificate after the import.
            if (session.Certificate is { } cert)
            {
                // An imported certificate is shown on screen like a forged key: its
                // signature chaining to root, then the verification.
                Results.Clear();
                Raise(nameof(ResultsHeader));
                IsForging = true;
                var lines = CertificateLines(cert, UiText.Get($"Keygen.Kind.{cert.Kind}"), session.ResellerName ?? string.Empty);
                lines.Add(new TerminalLine(TerminalTone.Ok, "verify", UiText.Get("Keygen.Trace.RootVerified"), "OK"));
                RunStarted?.Invoke(new TerminalRun("galroza-forge cert import --id " + cert.Id, lines, 1, UiText.Get("Keygen.Trace.DoneImport")));
            }
        }

        // The book and certificate texts are reloaded whatever the result, because a failed import
        // may still change nothing or something.
        LoadBook();
        Raise(nameof(CertificateLine));
        Raise(nameof(HasCertificate));
    }

    /// <summary>Root renews a sub-vendor's certificate for the next month.</summary>
    private void Renew(LedgerReseller reseller) => SignCode(reseller, renewal: true);

    /// <summary>Root re-issues a short-lived certificate for a sub-vendor.</summary>
    private void Reset(LedgerReseller reseller) => SignCode(reseller, renewal: false);

    /// <summary>Signs a renewal or a reset code for a sub-vendor once root confirms it.</summary>
    private void SignCode(LedgerReseller reseller, bool renewal)
    {
        // Only root can sign, and not while a run is playing.
        if (Session is not { } session || session.Role != KeygenRole.Root || IsForging) return;

        // The next period is the first day of the following month, so a December request renews
        // for January of the next year.
        var next = new DateOnly(session.Today.Year, session.Today.Month, 1).AddMonths(1);
        var (year, month) = (next.Year, next.Month);
        // A renewal confirmation lists every unpaid report of the sub-vendor. A reset states its
        // lifetime in whole minutes.
        var confirmation = renewal
            ? new ConfirmRequest(UiText.Get("Keygen.RenewTitle"), UiText.Format("Keygen.RenewMessage", reseller.Name, MonthLabel(year, month)), UnpaidLines(session, reseller), UiText.Get("Keygen.RenewButton"))
            : new ConfirmRequest(UiText.Get("Keygen.ResetTitle"), UiText.Format("Keygen.ResetMessage", reseller.Name, (int)ResellerCertificate.ResetLifetime.TotalMinutes), Array.Empty<string>(), UiText.Get("Keygen.ResetButton"));
        if (!_ui.Confirm(confirmation)) return;

        ResellerCertificate certificate;
        // File errors while signing are shown as a message and nothing is produced.
        try { certificate = renewal ? session.Renew(reseller.KeyId) : session.Reset(reseller.KeyId); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _ui.ShowMessage(UiText.Get("Keygen.ExportFailed"), ex.Message, Tone.Error);
            return;
        }
        GeneratedCode = certificate.ToCode();
        // A renewal title names the month it covers. A reset title names the local hour and minute
        // when the code expires, which is its signing time plus ResetLifetime.
        GeneratedCodeTitle = renewal
            ? UiText.Format("Keygen.RenewalCode", reseller.Name, MonthLabel(year, month))
            : UiText.Format("Keygen.ResetCode", reseller.Name, certificate.SignedAt.Add(ResellerCertificate.ResetLifetime).ToLocalTime().ToString("HH:mm", CultureInfo.CurrentCulture));

        LoadBook();
        var lines = CertificateLines(certificate, UiText.Get($"Keygen.Kind.{certificate.Kind}"), reseller.Name);
        // The run shows the code's length and its first 29 characters.
        lines.Add(new TerminalLine(TerminalTone.Step, "base32", UiText.Format("Keygen.Trace.Base32", GeneratedCode.Length), Shorten(GeneratedCode)));
        lines.Add(new TerminalLine(TerminalTone.Ok, "ready", UiText.Get(renewal ? "Keygen.Trace.SendRenewal" : "Keygen.Trace.SendReset"), "OK"));
        StartCertificateRun("galroza-forge sudo " + (renewal ? "renew" : "reset") + " --id " + reseller.KeyId, lines, UiText.Get("Keygen.Trace.DoneCode"));
    }

    /// <summary>
    /// One line per report of this sub-vendor whose commission is still outstanding, each showing
    /// the month and the amount due.
    /// </summary>
    private static List<string> UnpaidLines(KeygenSession session, LedgerReseller reseller) =>
        session.Ledger.Reports
            .Where(r => string.Equals(r.KeyId, reseller.KeyId, StringComparison.OrdinalIgnoreCase) && !r.CommissionReceived)
            .Select(r => UiText.Format("Keygen.UnpaidLine", MonthLabel(r.Year, r.Month), Money(r.PublisherCents))).ToList();

    private void ToggleCommission(LedgerReport report)
    {
        if (Session is not { } session || session.Role != KeygenRole.Root) return;
        // Flips the received flag of one report, found by key id, year and month, then reloads the
        // book.
        session.Ledger.SetCommissionReceived(report.KeyId, report.Year, report.Month, !report.CommissionReceived);
        LoadBook();
    }

    private void ImportReport()
    {
        if (Session is not { } session) return;
        // Ignored unless the session is root's and a file was chosen.
        if (session.Role != KeygenRole.Root || _ui.AskOpenPath(UiText.Get("Keygen.ReportFilter")) is not { } path) return;

        ReportCheck check;
        try { check = session.ImportReport(File.ReadAllText(path)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { ReportTone = Tone.Error; ReportMessage = ex.Message; return; }

        // Earlier anomalies are cleared before the check, so a rejected report shows none.
        ReportAnomalies.Clear();
        // A report that is not genuine shows only its problem by name. The book is left as it was.
        if (!check.IsGenuine) { ReportTone = Tone.Error; ReportMessage = UiText.Get($"Keygen.Report.{check.Problem}"); return; }
        foreach (var anomaly in check.Anomalies) ReportAnomalies.Add(UiText.Format($"Keygen.Anomaly.{anomaly.Code}", anomaly.Detail));
        ReportTone = check.Anomalies.Count == 0 ? Tone.Success : Tone.Warning;
        // Reports the sub-vendor, the period, the number of lines and the two totals.
        ReportMessage = UiText.Format("Keygen.ReportChecked", check.ResellerName ?? string.Empty, MonthLabel(check.Year, check.Month), check.Lines.Count, Money(check.PriceCents), Money(check.PublisherCents));
        LoadBook();
        var lines = new List<TerminalLine>
        {
            new TerminalLine(TerminalTone.Header, "REPORT", check.ResellerName ?? string.Empty, check.KeyId ?? string.Empty),
            new TerminalLine(TerminalTone.Ok, "certs", UiText.Get("Keygen.Trace.CertsVerified"), "ROOT ✓"),
            new TerminalLine(TerminalTone.Ok, "signature", UiText.Get("Keygen.Trace.ReportSigned"), "SUDO ✓"),
        };
        // Sequence numbers are padded to two digits, so 7 shows as "#07".
        foreach (var line in check.Lines)
            lines.Add(new TerminalLine(TerminalTone.Step, $"#{line.Sequence:00}", TermLabel(line.DurationDays) + " · " + line.Client, UiText.Format("Keygen.Trace.PriceValue", Money(line.PriceCents), Money(line.PublisherCents))));
        // Every localized anomaly becomes an error line, and the total line turns to error when
        // any anomaly exists.
        foreach (var anomaly in ReportAnomalies)
            lines.Add(new TerminalLine(TerminalTone.Error, "anomaly", anomaly, "!"));
        lines.Add(new TerminalLine(check.Anomalies.Count == 0 ? TerminalTone.Ok : TerminalTone.Error, "total", MonthLabel(check.Year, check.Month), UiText.Format("Keygen.Trace.PriceValue", Money(check.PriceCents), Money(check.PublisherCents))));
        StartCertificateRun("galroza-forge report verify \"" + Path.GetFileName(path) + "\"", lines, UiText.Get("Keygen.Trace.DoneReport"));
    }

    /// <summary>
    /// Certificate and report runs count as a single step and leave Results empty, so the forge and
    /// export commands stay off until Finish.
    /// </summary>
    private void StartCertificateRun(string command, IReadOnlyList<TerminalLine> lines, string done)
    {
        Results.Clear();
        Raise(nameof(ResultsHeader));
        IsForging = true;
        RunStarted?.Invoke(new TerminalRun(command, lines, 1, done));
    }

    /// <summary>
    /// Text longer than 29 characters is cut to 29, followed by an ellipsis.
    /// </summary>
    private static string Shorten(string text) => text.Length <= 29 ? text : text[..29] + "…";

    /// <summary>
    /// Only commands with an enabled condition are listed. The copy, dismiss and lock commands are
    /// always enabled.
    /// </summary>
    private void Refresh()
    {
        ForgeCommand.Refresh();
        CopyAllCommand.Refresh();
        ExportCommand.Refresh();
        CreateResellerCommand.Refresh();
        ImportReportCommand.Refresh();
        ImportCodeCommand.Refresh();
        ExportCurrentReportCommand.Refresh();
        ExportPreviousReportCommand.Refresh();
    }
}
