/*
 * Drives a licence-key screen whose content depends on the role of the open session. The root side
 * issues keys, signs renewal and reset codes for resellers, verifies imported monthly reports and
 * tracks commissions. The reseller side issues priced keys within quotas, marks sales paid and
 * exports reports. Rebuild runs whenever the access object signals a change: it resets the term
 * list, form and results for the current role, then LoadBook refills every list, figure and alert
 * from the session's ledger. Each action that writes to the ledger calls LoadBook afterwards.
 * Actions that produce keys, codes or report checks set IsForging and raise RunStarted with a
 * terminal run; most commands stay disabled until Finish clears IsForging.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Licensing;

namespace EvraFen.App.ViewModels;

/// <summary>Keygen operator view for the publisher (root) and its resellers.</summary>
public sealed partial class KeygenViewModel : ObservableObject, IPage
{
    /// <summary>
    /// Returned by Key as this page's identifier.
    /// </summary>
    public const string PageKey = "keygen";
    /// <summary>
    /// Key of the test option, which Rebuild adds only to the root's term list.
    /// </summary>
    public const string TestTermKey = "test";
    /// <summary>
    /// Section keys; OnSection compares the chosen tab's key with NotesSection to decide which body
    /// is shown.
    /// </summary>
    public const string ForgeSection = "forge";
    public const string NotesSection = "notes";

    /// <summary>
    /// At most this many root-issued keys, newest first, go into History.
    /// </summary>
    private const int HistoryLength = 40;
    /// <summary>
    /// At most this many of the reseller's own keys, newest first, go into Sales.
    /// </summary>
    private const int SalesLength = 200;
    /// <summary>
    /// A pending sale issued more than this many whole days before today counts as neglected in
    /// LoadBoard.
    /// </summary>
    private const int PendingAlertDays = 3;
    /// <summary>
    /// LoadBoard warns when the reseller's cover ends fewer than this many days after today; with 3
    /// days left it warns, with 4 it does not.
    /// </summary>
    private const int EndOfMonthAlertDays = 4;

    /// <summary>
    /// Source of the role, session, notebook and public key; its Changed event triggers Rebuild.
    /// </summary>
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
    private bool _isNotesTab;
    /// <summary>
    /// Form fields hold raw text and are parsed only on use by ParseTerm, ParseCount and
    /// ParsePrice, so an invalid entry stays visible and surfaces as a derived message or an Error
    /// instead of being rejected.
    /// </summary>
    private string _customDays = "90";
    private string _count = "1";
    private string _note = string.Empty;
    private string _client = string.Empty;
    private string _payment = string.Empty;
    private string _price = string.Empty;
    private string _resellerName = string.Empty;
    /// <summary>
    /// Default quota inputs, formatted with the invariant culture so the digits do not depend on
    /// the user's locale.
    /// </summary>
    private string _resellerWeekQuota = 30.ToString(CultureInfo.InvariantCulture);
    private string _resellerHalfQuota = 20.ToString(CultureInfo.InvariantCulture);
    private string _resellerMonthQuota = 15.ToString(CultureInfo.InvariantCulture);
    private string _codeInput = string.Empty;

    /// <summary>
    /// The forge and notes tabs; only the root sees them, through HasSections.
    /// </summary>
    public ObservableCollection<TabFilter> Sections { get; } = [];
    /// <summary>
    /// Refilled by Rebuild with the term options for the current role.
    /// </summary>
    public ObservableCollection<TermOption> Terms { get; } = [];
    /// <summary>
    /// Localised payment choices; for a reseller, Rebuild preselects the first one.
    /// </summary>
    public IReadOnlyList<string> PaymentOptions { get; } =
    [
        UiText.Get("Keygen.Payment.PayPal"),
        UiText.Get("Keygen.Payment.Transfer"),
        UiText.Get("Keygen.Payment.Card"),
        UiText.Get("Keygen.Payment.Cash"),
        UiText.Get("Keygen.Payment.Crypto"),
        UiText.Get("Keygen.Payment.Other")
    ];
    /// <summary>
    /// Keys from the latest forge run, in the same order as the run's keys, so an index here
    /// matches the Index on ForgeRun's verify lines and the index Reveal takes.
    /// </summary>
    public ObservableCollection<ForgedKeyViewModel> Results { get; } = [];
    public ObservableCollection<AlertViewModel> Alerts { get; } = [];
    /// <summary>
    /// Reseller figures for the current month, set by LoadBoard; they are plain properties, so
    /// LoadBoard raises their change notifications itself.
    /// </summary>
    public string MonthTitle { get; private set; } = string.Empty;
    public string KpiSales { get; private set; } = "0";
    public string KpiRevenue { get; private set; } = Money(0);
    public string KpiPublisher { get; private set; } = Money(0);
    public string KpiReseller { get; private set; } = Money(0);
    public string KpiPending { get; private set; } = "0";
    public ObservableCollection<SaleLineViewModel> Sales { get; } = [];
    public ObservableCollection<HistoryKeyViewModel> History { get; } = [];
    public ObservableCollection<ResellerRowViewModel> Resellers { get; } = [];
    public ObservableCollection<ReportRowViewModel> Reports { get; } = [];
    /// <summary>
    /// Root figures over all stored reports, set by LoadSupervision, which also raises their
    /// notifications.
    /// </summary>
    public string KpiResellers { get; private set; } = "0";
    public string KpiDeclared { get; private set; } = Money(0);
    public string KpiDue { get; private set; } = Money(0);
    public string KpiReceived { get; private set; } = Money(0);
    /// <summary>
    /// Texts of the anomalies found in the last verified report; cleared by Rebuild and at every
    /// report import.
    /// </summary>
    public ObservableCollection<string> ReportAnomalies { get; } = [];

    /// <summary>
    /// Notes is created before Rebuild because LoadBook calls Notes.Load, and every command exists
    /// before Rebuild because Rebuild ends by refreshing them; the final Rebuild sets up the form
    /// for whatever role the access object already has.
    /// </summary>
    public KeygenViewModel(KeygenAccess access, IUserInteraction ui)
    {
        _access = access;
        _ui = ui;
        Notes = new KeygenNotesViewModel(access, ui);
        // A notebook change reloads the whole book so the root's per-reseller note lists and
        // stale-note alerts follow it.
        Notes.Changed += LoadBook;
        Sections.Add(new TabFilter(ForgeSection, UiText.Get("Keygen.Section.Forge"), OnSection));
        Sections.Add(new TabFilter(NotesSection, UiText.Get("Keygen.Section.Notes"), OnSection));
        // Restore is called only on the first tab, the forge section.
        Sections[0].Restore();
        // Forging needs an open session and is blocked while a run is playing.
        ForgeCommand = new RelayCommand(Forge, () => !IsForging && Session is not null);
        CopyAllCommand = new RelayCommand(() =>
        {
            // Copies every key text of the last run, one per line, and reports how many were
            // copied.
            Copy(_ui, string.Join(Environment.NewLine, Results.Select(r => r.Text)),
                UiText.Format("Keygen.CopiedAll", Results.Count));
        }, () => Results.Count > 0 && !IsForging);
        ExportCommand = new RelayCommand(Export, () => Results.Count > 0 && !IsForging);
        // Creating a reseller needs the root role and a name that is not blank after trimming; the
        // ResellerName setter refreshes this command.
        CreateResellerCommand = new RelayCommand(CreateReseller, () => IsRoot && !IsForging && ResellerName.Trim().Length > 0);
        CopyPassphraseCommand = new RelayCommand(() => Copy(_ui, CreatedPassphrase ?? string.Empty,
            UiText.Get("Keygen.CopiedPassphrase")));
        // Clears the passphrase together with the name it was created for.
        DismissPassphraseCommand = new RelayCommand(() =>
        {
            CreatedPassphrase = null;
            CreatedFor = null;
        });
        CopyCodeCommand = new RelayCommand(() => Copy(_ui, GeneratedCode ?? string.Empty,
            UiText.Get("Keygen.CopiedCode")));
        DismissCodeCommand = new RelayCommand(() =>
        {
            GeneratedCode = null;
            GeneratedCodeTitle = null;
        });
        ImportReportCommand = new RelayCommand(ImportReport, () => IsRoot && !IsForging);
        // Enabled only for a reseller with a non-blank code; the CodeInput setter refreshes it on
        // each edit.
        ImportCodeCommand = new RelayCommand(ImportCode, () => IsReseller && CodeInput.Trim().Length > 0);
        // Offsets are in months from the session's today: 0 is the current month, -1 the previous
        // one.
        ExportCurrentReportCommand = new RelayCommand(() => ExportReport(0), () => IsReseller);
        ExportPreviousReportCommand = new RelayCommand(() => ExportReport(-1), () => IsReseller);
        LockCommand = new RelayCommand(() => _access.Close());
        // Subscribing before the first Rebuild means every later role change rebuilds the page the
        // same way.
        _access.Changed += Rebuild;
        Rebuild();
    }

    /// <summary>
    /// Raised after IsForging is set, so commands are already disabled when the run begins.
    /// </summary>
    public event Action<TerminalRun>? RunStarted;

    public string Key => PageKey;

    /// <summary>
    /// Null when access is closed; methods that need the ledger return early in that case.
    /// </summary>
    private KeygenSession? Session => _access.Session;

    public bool IsRoot => _access.Role == KeygenRole.Publisher;
    public bool IsReseller => _access.Role == KeygenRole.Reseller;
    /// <summary>
    /// Empty when no role is open, which also leaves Prompt as just its suffix.
    /// </summary>
    public string RoleBadge => IsRoot ? "ROOT" : IsReseller ? "SUDO" : string.Empty;
    /// <summary>
    /// Matches on the session's role; a reseller line shows its name and key id, each empty when
    /// missing.
    /// </summary>
    public string IdentityLine => Session switch
    {
        { Role: KeygenRole.Publisher } => UiText.Get("Keygen.IdentityRoot"),
        { Role: KeygenRole.Reseller } s => UiText.Format("Keygen.IdentitySudo", s.ResellerName ?? string.Empty, s.ResellerKeyId ?? string.Empty),
        _ => string.Empty
    };
    public string Prompt => RoleBadge.ToLowerInvariant() + "@galroza-forge";
    public KeygenNotesViewModel Notes { get; }
    public bool HasSections => IsRoot;
    /// <summary>
    /// Changing it also raises ShowForge, which is its negation.
    /// </summary>
    public bool IsNotesTab
    {
        get => _isNotesTab;
        private set { if (Set(ref _isNotesTab, value)) Raise(nameof(ShowForge)); }
    }
    public bool ShowForge => !IsNotesTab;

    /// <summary>Opens the notebook, optionally at one reseller's notes.</summary>
    public void OpenNotes(string? resellerKeyId = null)
    {
        // Only the root has a notebook view; selecting the tab sets the section, and the reseller
        // filter is applied afterwards.
        if (!IsRoot) return;
        Sections.First(s => s.Key == NotesSection).IsSelected = true;
        if (resellerKeyId is not null) Notes.ShowReseller(resellerKeyId);
    }

    private void OnSection(TabFilter section)
    {
        // Keeps a single selected tab; the notes body also requires the root role, so a reseller
        // never sees it.
        foreach (var other in Sections.Where(s => s != section)) other.IsSelected = false;
        IsNotesTab = section.Key == NotesSection && IsRoot;
    }

    /// <summary>
    /// Set only through Select, which also updates each option's IsSelected flag.
    /// </summary>
    public TermOption? SelectedTerm
    {
        get => _selectedTerm;
        private set
        {
            if (Set(ref _selectedTerm, value))
            {
                Raise(nameof(IsCustomTerm));
                Raise(nameof(IsTestTerm));
                // For a reseller, a term with a day count raises the price to that term's minimum
                // when the price is unreadable or lower; a higher price is kept. For example, a
                // price of 10.00 under a minimum of 15.00 becomes 15.00, while 20.00 stays.
                if (IsReseller && value?.Days is { } days)
                {
                    var minimum = ResellerPricing.MinimumCents(days);
                    if (ParsePrice() is not { } current || current < minimum) Price = MoneyInput(minimum);
                }
                RaiseForm();
            }
        }
    }

    public bool IsCustomTerm => SelectedTerm?.IsCustom == true;
    public bool IsTestTerm => SelectedTerm?.IsTest == true;

    public string CustomDays
    {
        get => _customDays;
        // Form setters call RaiseForm so the summary and price hints recompute and the previous
        // error is cleared.
        set { if (Set(ref _customDays, value ?? string.Empty)) RaiseForm(); }
    }

    public string Count
    {
        get => _count;
        set { if (Set(ref _count, value ?? string.Empty)) RaiseForm(); }
    }

    public string Note
    {
        get => _note;
        set => Set(ref _note, value ?? string.Empty);
    }

    public string Client
    {
        get => _client;
        // Client and payment feed no derived text, so their setters only clear the error.
        set { if (Set(ref _client, value ?? string.Empty)) Error = null; }
    }

    public string Payment
    {
        get => _payment;
        set { if (Set(ref _payment, value ?? string.Empty)) Error = null; }
    }

    public string Price
    {
        get => _price;
        set { if (Set(ref _price, value ?? string.Empty)) RaiseForm(); }
    }

    public bool AlreadyPaid
    {
        get => _alreadyPaid;
        set => Set(ref _alreadyPaid, value);
    }

    /// <summary>
    /// Empty for the root and for terms without a day count.
    /// </summary>
    public string MinimumText => SelectedTerm?.Days is int days && IsReseller
        ? UiText.Format("Keygen.Minimum", Money(ResellerPricing.MinimumCents(days)))
        : string.Empty;
    /// <summary>
    /// Totals cover the whole batch: at 20.00 each for 3 keys, the sum is 6000 cents, and the
    /// publisher and reseller parts are each per-key share times 3.
    /// </summary>
    public string ShareText => ParsePrice() is int price && ParseCount() is int quantity
        ? UiText.Format("Keygen.Share", Money(price * quantity), 30,
            Money(ResellerPricing.PublisherCents(price) * quantity),
            Money(ResellerPricing.ResellerCents(price) * quantity))
        : UiText.Get("Keygen.PriceInvalid");
    /// <summary>
    /// False unless a reseller has a fixed-day term and a readable price under that term's minimum.
    /// </summary>
    public bool PriceBelowMinimum => IsReseller
        && SelectedTerm?.Days is int days
        && ParsePrice() is int price
        && price < ResellerPricing.MinimumCents(days);
    /// <summary>
    /// The test term has its own summary; otherwise an unreadable count or term gives the invalid
    /// text, and a count of 1 uses the singular resource.
    /// </summary>
    public string Summary => IsTestTerm
        ? UiText.Format("Keygen.SummaryTest", 48)
        : ParseCount() is not int quantity || !ParseTerm(out var days)
            ? UiText.Get("Keygen.SummaryInvalid")
            : UiText.Format(quantity == 1 ? "Keygen.SummaryOne" : "Keygen.Summary", quantity, TermLabel(days),
                3);

    public string? Error
    {
        get => _error;
        private set => Set(ref _error, value);
    }

    public bool IsForging
    {
        get => _isForging;
        // Every command's availability depends on IsForging, so each change re-evaluates all of
        // them.
        private set { if (Set(ref _isForging, value)) Refresh(); }
    }

    public string ResultsHeader => UiText.Format("Keygen.ResultsHeader", Results.Count);
    /// <summary>
    /// The three quota kinds are keyed by their day counts, 7, 15 and 30, as also used in
    /// LoadBoard.
    /// </summary>
    public string WeekQuotaText => QuotaText(7);
    public string HalfQuotaText => QuotaText(15);
    public string MonthQuotaText => QuotaText(30);
    public double WeekQuotaFraction => QuotaFraction(7);
    public double HalfQuotaFraction => QuotaFraction(15);
    public double MonthQuotaFraction => QuotaFraction(30);
    /// <summary>
    /// Shows the certificate's id, kind and end date; a reseller without a certificate gets a
    /// warning line, any other case an empty string.
    /// </summary>
    public string CertificateLine => Session?.Certificate is { } certificate
        ? UiText.Format("Keygen.CertificateLine", certificate.Id,
            UiText.Get($"Keygen.Kind.{certificate.Kind}"),
            certificate.ValidUntil.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture))
        : Session?.Role == KeygenRole.Reseller ? UiText.Get("Keygen.NoCertificateLine") : string.Empty;
    public bool HasCertificate => Session?.Certificate is not null;
    /// <summary>
    /// Both labels follow the session's today, the same months that ExportReport(0) and
    /// ExportReport(-1) export.
    /// </summary>
    public string CurrentReportLabel => Session is { } session
        ? UiText.Format("Keygen.ReportOf", MonthLabel(session.Today.Year, session.Today.Month))
        : string.Empty;
    public string PreviousReportLabel => Session is { } session
        ? UiText.Format("Keygen.ReportOf", MonthLabel(session.Today.AddMonths(-1).Year,
            session.Today.AddMonths(-1).Month))
        : string.Empty;

    public string CodeInput
    {
        get => _codeInput;
        set
        {
            // Editing the code clears the previous import message and re-checks whether import is
            // allowed.
            if (Set(ref _codeInput, value ?? string.Empty))
            {
                CodeMessage = null;
                ImportCodeCommand.Refresh();
            }
        }
    }

    public string? CodeMessage
    {
        get => _codeMessage;
        private set => Set(ref _codeMessage, value);
    }

    public Tone CodeTone
    {
        get => _codeTone;
        private set => Set(ref _codeTone, value);
    }

    public string ResellerName
    {
        get => _resellerName;
        set
        {
            // A new name clears the previous creation error and re-checks CreateResellerCommand.
            if (Set(ref _resellerName, value ?? string.Empty))
            {
                ResellerError = null;
                CreateResellerCommand.Refresh();
            }
        }
    }

    public string ResellerWeekQuota
    {
        get => _resellerWeekQuota;
        set => Set(ref _resellerWeekQuota, value ?? string.Empty);
    }

    public string ResellerHalfQuota
    {
        get => _resellerHalfQuota;
        set => Set(ref _resellerHalfQuota, value ?? string.Empty);
    }

    public string ResellerMonthQuota
    {
        get => _resellerMonthQuota;
        set => Set(ref _resellerMonthQuota, value ?? string.Empty);
    }

    public string? ResellerError
    {
        get => _resellerError;
        private set => Set(ref _resellerError, value);
    }

    public string? CreatedPassphrase
    {
        get => _createdPassphrase;
        private set => Set(ref _createdPassphrase, value);
    }

    public string? CreatedFor
    {
        get => _createdFor;
        private set => Set(ref _createdFor, value);
    }

    public string? GeneratedCode
    {
        get => _code;
        private set => Set(ref _code, value);
    }

    public string? GeneratedCodeTitle
    {
        get => _codeTitle;
        private set => Set(ref _codeTitle, value);
    }

    public string? ReportMessage
    {
        get => _reportMessage;
        private set => Set(ref _reportMessage, value);
    }

    public Tone ReportTone
    {
        get => _reportTone;
        private set => Set(ref _reportTone, value);
    }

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

    /// <summary>
    /// The state argument is ignored; an update simply reloads the book.
    /// </summary>
    public void Update(MachineState state)
    {
        LoadBook();
    }

    public void Reveal(int index)
    {
        // Indexes outside Results are ignored.
        if (index >= 0 && index < Results.Count) Results[index].IsRevealed = true;
    }

    public void Finish()
    {
        // Reveals any key the run left hidden and re-enables the commands.
        foreach (var result in Results) result.IsRevealed = true;
        IsForging = false;
    }

    /// <summary>
    /// Resets the page for the current role: term list, default term, form messages, results and
    /// generated codes, then reloads the book.
    /// </summary>
    private void Rebuild()
    {
        Terms.Clear();
        if (IsRoot)
        {
            // Root terms: fixed-day terms, lifetime (no day count), a custom term whose days come
            // from CustomDays, and the test term.
            AddTerm("trial", "Keygen.Term.Trial", 3);
            AddTerm("week", "Keygen.Term.Week", 7);
            AddTerm("half", "Keygen.Term.HalfMonth", 15);
            AddTerm("month", "Keygen.Term.Month", 30);
            AddTerm("lifetime", "Keygen.Term.Lifetime", null);
            Terms.Add(new TermOption("custom", UiText.Get("Keygen.Term.Custom"), null, true, Select));
            AddTerm(TestTermKey, "Keygen.Term.Test", null);
        }
        else if (IsReseller)
        {
            // Resellers only get the three fixed terms that also carry quotas.
            AddTerm("week", "Keygen.Term.Week", 7);
            AddTerm("half", "Keygen.Term.HalfMonth", 15);
            AddTerm("month", "Keygen.Term.Month", 30);
            Payment = PaymentOptions[0];
        }
        // The field is cleared without notification and the price blanked, so selecting the
        // default term below goes through the setter and, for a reseller, fills the empty price
        // with that term's minimum.
        _selectedTerm = null;
        Price = string.Empty;
        // The root starts on lifetime and a reseller on month; with no role the list is empty and
        // nothing is selected.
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
        // Section selection survives the root/sudo body swap.
        if (!IsRoot) Sections[0].IsSelected = true;
        // These properties are computed from the role, so they are raised explicitly after the
        // switch.
        foreach (var property in new[] { nameof(IsRoot), nameof(IsReseller), nameof(RoleBadge),
            nameof(IdentityLine), nameof(Prompt), nameof(ResultsHeader), nameof(CurrentReportLabel),
            nameof(PreviousReportLabel), nameof(HasSections) }) Raise(property);
        // The book is loaded before Refresh so the refreshed command states see the cleared
        // Results.
        LoadBook();
        Refresh();
    }

    private void AddTerm(string key, string label, int? days) =>
        Terms.Add(new TermOption(key, UiText.Get(label), days, false, Select));

    /// <summary>
    /// Marks exactly one option selected by reference, then routes the choice through the
    /// SelectedTerm setter.
    /// </summary>
    private void Select(TermOption option)
    {
        foreach (var other in Terms) other.IsSelected = ReferenceEquals(other, option);
        SelectedTerm = option;
    }

    /// <summary>
    /// Clears the error and raises every form-derived text, since each of them reads several
    /// fields.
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
    /// Every list is cleared first, so a closed session leaves an empty page; the notebook reloads
    /// in either case.
    /// </summary>
    private void LoadBook()
    {
        History.Clear();
        Resellers.Clear();
        Reports.Clear();
        Sales.Clear();
        Alerts.Clear();
        Notes.Load();
        if (Session is not { } session) return;
        if (session.Role == KeygenRole.Publisher) LoadSupervision(session);
        else LoadBoard(session);
    }

    /// <summary>
    /// Fills the root's view: recent root keys, one row per reseller, all reports, the commission
    /// figures and alerts.
    /// </summary>
    private void LoadSupervision(KeygenSession session)
    {
        var ledger = session.Ledger;
        var today = session.Today;
        // Reverse puts the last stored keys first; only keys whose Issuer is the root string are
        // shown.
        foreach (var key in ledger.Keys.Where(k => k.Issuer == "ROOT").Reverse().Take(HistoryLength))
            History.Add(new HistoryKeyViewModel(key, _ui));
        var certificates = ledger.Certificates;
        var reports = ledger.Reports;
        var notes = KeygenNotebook.Ordered(_access.Notebook.Notes);
        // Resellers are listed in reverse of their stored order.
        foreach (var reseller in ledger.Resellers.Reverse())
        {
            // The latest ValidUntil among the reseller's certificates, matched by key id ignoring
            // case, or the creation date when there are none.
            var lastRenewal = certificates.Where(c => string.Equals(c.KeyId, reseller.KeyId,
                StringComparison.OrdinalIgnoreCase)).Select(c => c.ValidUntil)
                .DefaultIfEmpty(reseller.CreatedOn).Max();
            // Year * 12 + Month orders months across years, so month 12 of one year scores below
            // month 1 of the next; MaxBy gives null when the reseller has no report.
            var latest = reports.Where(r => string.Equals(r.KeyId, reseller.KeyId,
                    StringComparison.OrdinalIgnoreCase))
                .MaxBy(r => r.Year * 12 + r.Month);
            var cases = notes.Where(n => string.Equals(n.ResellerKeyId, reseller.KeyId,
                StringComparison.OrdinalIgnoreCase)).ToList();
            Resellers.Add(new ResellerRowViewModel(reseller, lastRenewal, latest, today,
                Renew, Reset, cases, OpenResellerNotes));
        }
        // Newest month first, then reseller name in the current culture's order.
        foreach (var report in reports.OrderByDescending(r => r.Year * 12 + r.Month)
            .ThenBy(r => r.ResellerName, StringComparer.CurrentCulture))
            Reports.Add(new ReportRowViewModel(report, ToggleCommission));
        // Counts the rows that ResellerRowViewModel reports as active.
        var active = Resellers.Count(r => r.IsActive);
        KpiResellers = active.ToString(CultureInfo.CurrentCulture);
        // Declared is the sale total over all reports; due and received split the publisher share
        // by whether the commission was marked received.
        KpiDeclared = Money(reports.Sum(r => r.PriceCents));
        KpiDue = Money(reports.Where(r => !r.CommissionReceived).Sum(r => r.PublisherCents));
        KpiReceived = Money(reports.Where(r => r.CommissionReceived).Sum(r => r.PublisherCents));
        foreach (var property in new[] { nameof(KpiResellers), nameof(KpiDeclared), nameof(KpiDue), nameof(KpiReceived) })
            Raise(property);
        // One warning covering every report whose commission is still outstanding, with their
        // count and total.
        var unpaid = reports.Where(r => !r.CommissionReceived).ToList();
        if (unpaid.Count > 0)
            Alerts.Add(new AlertViewModel(Tone.Warning, UiText.Format("Keygen.Alert.Due", unpaid.Count,
                Money(unpaid.Sum(r => r.PublisherCents)))));
        foreach (var reseller in Resellers.Where(r => !r.IsActive))
            Alerts.Add(new AlertViewModel(Tone.Info, UiText.Format("Keygen.Alert.Expired", reseller.Name)));
        // One error alert counting the reports that have at least one anomaly.
        if (reports.Any(r => r.Anomalies > 0))
            Alerts.Add(new AlertViewModel(Tone.Error, UiText.Format("Keygen.Alert.Anomalies",
                reports.Count(r => r.Anomalies > 0))));
        // Error notes still open after a week.
        var stale = KeygenNotebook.StaleErrors(notes, session.Now);
        // StaleErrors may return null, which counts as nothing stale.
        if (stale is not null && stale.Count > 0)
            Alerts.Add(new AlertViewModel(Tone.Warning, UiText.Format("Keygen.Alert.StaleErrors",
                stale.Count, 7)));
        // A damaged notebook adds its own message as an error alert.
        if (Notes.Damaged is { } damaged)
            Alerts.Add(new AlertViewModel(Tone.Error, damaged));
    }

    /// <summary>
    /// Fills the reseller's view: its sales, this month's figures, certificate and quota state, and
    /// alerts.
    /// </summary>
    private void LoadBoard(KeygenSession session)
    {
        var today = session.Today;
        // Only keys tied to this reseller's key id, compared ignoring case.
        var keys = session.Ledger.Keys.Where(k => string.Equals(k.ResellerKeyId,
            session.ResellerKeyId, StringComparison.OrdinalIgnoreCase)).ToList();
        // Newest issue date first; keys from the same day are ordered by descending sequence.
        foreach (var key in keys.OrderByDescending(k => k.IssuedOn)
            .ThenByDescending(k => k.Sequence).Take(SalesLength))
            Sales.Add(new SaleLineViewModel(key, _ui, ToggleSale));
        var month = keys.Where(k => k.IssuedOn.Year == today.Year && k.IssuedOn.Month == today.Month).ToList();
        // Summed as long with a missing price counted as 0; the reseller's part is revenue minus
        // the publisher's per-key shares.
        var revenue = month.Sum(k => (long)(k.PriceCents ?? 0));
        var publisher = month.Sum(k => (long)ResellerPricing.PublisherCents(k.PriceCents ?? 0));
        MonthTitle = UiText.Format("Keygen.MonthTitle", MonthLabel(today.Year, today.Month));
        KpiSales = month.Count.ToString(CultureInfo.CurrentCulture);
        KpiRevenue = Money(revenue);
        KpiPublisher = Money(publisher);
        KpiReseller = Money(revenue - publisher);
        // Pending keys from every month are counted, not only the current one.
        var pending = keys.Where(k => k.Status == SaleStatus.Pending).ToList();
        KpiPending = pending.Count.ToString(CultureInfo.CurrentCulture);
        foreach (var property in new[] { nameof(MonthTitle), nameof(KpiSales), nameof(KpiRevenue),
            nameof(KpiPublisher), nameof(KpiReseller), nameof(KpiPending), nameof(CertificateLine),
            nameof(HasCertificate), nameof(WeekQuotaText), nameof(HalfQuotaText), nameof(MonthQuotaText),
            nameof(WeekQuotaFraction), nameof(HalfQuotaFraction), nameof(MonthQuotaFraction),
            nameof(CurrentReportLabel), nameof(PreviousReportLabel) }) Raise(property);
        // With no certificate the error names the cover end, or today when there is none;
        // otherwise a close cover end raises a warning.
        if (session.Certificate is null)
            Alerts.Add(new AlertViewModel(Tone.Error, UiText.Format("Keygen.Alert.NoCertificate",
                (session.CoveredUntil ?? today).ToString("dd/MM/yyyy", CultureInfo.CurrentCulture))));
        else if (session.CoveredUntil is { } coveredUntil && coveredUntil.DayNumber - today.DayNumber < EndOfMonthAlertDays)
            Alerts.Add(new AlertViewModel(Tone.Warning, UiText.Format("Keygen.Alert.EndOfMonth",
                coveredUntil.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture), MonthLabel(today.Year, today.Month))));
        // Whole-day difference between today and the issue date; with the limit of 3, a key issued
        // 4 days ago is neglected and one issued 3 days ago is not.
        var neglected = pending.Count(k => today.DayNumber - k.IssuedOn.DayNumber > PendingAlertDays);
        if (neglected > 0) Alerts.Add(new AlertViewModel(Tone.Warning,
            UiText.Format("Keygen.Alert.Pending", neglected, PendingAlertDays)));
        foreach (var kind in new[] { 7, 15, 30 })
        {
            // Alerts once usage reaches 80% of a positive limit: with a limit of 15, 12 used gives
            // 60 against 60 and alerts, 11 used gives 55 and is skipped. A quota with nothing left
            // is shown as an error.
            if (session.Quota(kind) is not { Limit: > 0 } quota || quota.Used * 5 < quota.Limit * 4) continue;
            Alerts.Add(new AlertViewModel(quota.Remaining == 0 ? Tone.Error : Tone.Accent,
                UiText.Format("Keygen.Alert.Quota", TermLabel(kind), quota.Used, quota.Limit)));
        }
        // Reminds the reseller of the publisher's share only when this month's share is above
        // zero.
        if (publisher > 0) Alerts.Add(new AlertViewModel(Tone.Accent,
            UiText.Format("Keygen.Alert.Share", Money(publisher), MonthLabel(today.Year, today.Month))));
    }

    /// <summary>
    /// A dash stands in when the session has no quota of that kind.
    /// </summary>
    private string QuotaText(int days) => Session?.Quota(days) is { } quota
        ? UiText.Format("Keygen.QuotaValue", quota.Used, quota.Limit) : "—";

    /// <summary>
    /// Zero without a positive limit; capped at 1, so 35 used of 30 gives a full bar.
    /// </summary>
    private double QuotaFraction(int days) => Session?.Quota(days) is { Limit: > 0 } quota
        ? Math.Clamp((double)quota.Used / quota.Limit, 0, 1) : 0;

    /// <summary>
    /// Accepts whole numbers from 1 to 100 in the current culture; anything else is null.
    /// </summary>
    private int? ParseCount() => int.TryParse(Count.Trim(), NumberStyles.Integer,
        CultureInfo.CurrentCulture, out var value) && value is >= 1 and <= 100
        ? value : null;

    private int? ParsePrice() => ParseCents(Price);

    /// <summary>Euros to cents, comma or point; <c>null</c> when unreadable, below zero
    /// or above 65535.</summary>
    public static int? ParseCents(string price)
    {
        // The euro sign and surrounding spaces are removed; the current culture is tried first,
        // then the invariant culture.
        var text = (price ?? string.Empty).Trim().Replace("€", string.Empty, StringComparison.Ordinal).Trim();
        if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out var euros)
            && !decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out euros)) return null;
        // 12.345 euros gives 1234.5, rounded away from zero to 1235 cents.
        var cents = decimal.Round(euros * 100, MidpointRounding.AwayFromZero);
        // A negative amount or one above 65535 cents gives null, which callers treat as
        // unreadable.
        return cents is >= 0 and <= 65535 ? (int)cents : null;
    }

    /// <summary>
    /// True with the selected term's days, which is null for lifetime and test; for the custom
    /// term, CustomDays must be a whole number from 1 to 3650.
    /// </summary>
    private bool ParseTerm(out int? days)
    {
        days = null;
        if (SelectedTerm is not { } term) return false;
        if (!term.IsCustom) { days = term.Days; return true; }
        if (int.TryParse(CustomDays.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var value)
            && value is >= 1 and <= 3650) { days = value; return true; }
        return false;
    }

    /// <summary>
    /// Validates the form, asks the session to forge, shows a refusal as the error, and on success
    /// shows the keys and starts the terminal run.
    /// </summary>
    private void Forge()
    {
        if (Session is not { } session) return;
        // The test term skips the count, term and price checks.
        if (IsTestTerm) { ForgeTest(session); return; }
        if (ParseCount() is not int count) { Error = UiText.Format("Keygen.CountInvalid", 100); return; }
        if (!ParseTerm(out var days))
        { Error = UiText.Format("Keygen.DaysInvalid", 3650); return; }
        SaleDetails? sale = null;
        if (IsReseller)
        {
            if (ParsePrice() is not int price) { Error = UiText.Get("Keygen.PriceInvalid"); return; }
            // A sale is recorded only for a reseller, as paid or pending according to AlreadyPaid.
            sale = new SaleDetails(Client, Payment, price, AlreadyPaid ? SaleStatus.Paid : SaleStatus.Pending);
        }
        ForgeResult result;
        try
        {
            // Only the root's note is passed to the session.
            result = session.Forge(days, count, IsRoot ? Note : null, sale);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Error = UiText.Format("Keygen.BookFailed", exception.Message);
            return;
        }
        if (result.Refusal != KeygenRefusal.None)
        {
            var text = result.Refusal switch
            {
                KeygenRefusal.QuotaReached when days is { } term
                    && session.Quota(term) is { } quota => UiText.Format(
                        "Keygen.Refusal.QuotaReachedLeft", quota.Remaining, TermLabel(term)),
                KeygenRefusal.PriceTooLow when days is { } term => UiText.Format(
                    "Keygen.Refusal.PriceTooLowMinimum", Money(ResellerPricing.MinimumCents(term))),
                _ => UiText.Get($"Keygen.Refusal.{result.Refusal}")
            };
            Error = text;
            return;
        }
        Error = null;
        // After a reseller's sale, client and paid flag reset for the next sale; price and payment
        // are kept.
        if (IsReseller) { Client = string.Empty; AlreadyPaid = false; }
        Results.Clear();
        foreach (var key in result.Keys) Results.Add(new ForgedKeyViewModel(key, _ui));
        Raise(nameof(ResultsHeader));
        LoadBook();
        // Results and the book are updated before IsForging, so the run starts with the new keys
        // already listed.
        IsForging = true;
        RunStarted?.Invoke(ForgeRun(session, days, result.Keys));
    }

    /// <summary>
    /// Issues one key under the test edition with the root's note; the same failure handling and
    /// refusal messages as Forge apply.
    /// </summary>
    private void ForgeTest(KeygenSession session)
    {
        ForgeResult result;
        try
        {
            result = session.ForgeTest(Note);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Error = UiText.Format("Keygen.BookFailed", exception.Message);
            return;
        }
        if (result.Refusal != KeygenRefusal.None)
        {
            Error = UiText.Get($"Keygen.Refusal.{result.Refusal}");
            return;
        }
        Error = null;
        Results.Clear();
        Results.Add(new ForgedKeyViewModel(result.Keys[0], _ui));
        Raise(nameof(ResultsHeader));
        LoadBook();
        IsForging = true;
        // The run's hour count comes from the issued key's TrialHours.
        RunStarted?.Invoke(ForgeRun(session, null, result.Keys, result.Keys[0].Info.TrialHours));
    }

    /// <summary>
    /// Builds the terminal text for a forge run: a command line, then for each key its derivation
    /// steps, and finally a real verification of the key text.
    /// </summary>
    private TerminalRun ForgeRun(KeygenSession session, int? days, IReadOnlyList<ForgedKey> keys, int? testHours = null)
    {
        // A null day count is shown as lifetime, otherwise as the day count with a d suffix.
        var term = days is null ? "lifetime" : $"{days}d";
        var command = testHours is not null
            ? $"galroza-forge issue --edition test50 --hours {testHours} --once-per-pc --root"
            : $"galroza-forge issue --term {term} --count {keys.Count}"
              + (session.Certificate is { } certificate
                  ? " --cert " + certificate.Id + " --price "
                    + (keys[0].Info.PriceCents.GetValueOrDefault() / 100m).ToString("0.00", CultureInfo.InvariantCulture)
                  : " --root");
        var lines = new List<TerminalLine>();
        // Chain and price lines appear only for a certificate holder, and the price line needs
        // days to have a value.
        if (session.Certificate is { } cert)
        {
            lines.Add(new TerminalLine(TerminalTone.Step, "chain",
                UiText.Format("Keygen.Trace.Chain", cert.Id), "ROOT ✓"));
            var price = keys[0].Info.PriceCents.GetValueOrDefault();
            lines.Add(new TerminalLine(TerminalTone.Step, "price",
                UiText.Format("Keygen.Trace.Price", Money(ResellerPricing.MinimumCents(days!.Value))),
                UiText.Format("Keygen.Trace.PriceValue", Money(price),
                    Money(ResellerPricing.PublisherCents(price)))));
        }
        for (var index = 0; index < keys.Count; index++)
        {
            var key = keys[index];
            var trace = key.Trace;
            var test = key.Info.Edition == LicenseEdition.Test;
            lines.Add(new TerminalLine(TerminalTone.Header, $"KEY {index + 1}/{keys.Count}",
                test ? UiText.Get("Keygen.Term.Test") : TermLabel(key.Info.DurationDays), key.Info.Serial[..8]));
            // Root keys show their entropy; other keys show the sequence their serial is derived
            // from.
            if (key.Info.Issuer == LicenseIssuer.Publisher)
                lines.Add(new TerminalLine(TerminalTone.Step, "entropy",
                    UiText.Get("Keygen.Trace.Entropy"), trace.Entropy, true));
            else
                lines.Add(new TerminalLine(TerminalTone.Step, "serial",
                    UiText.Format("Keygen.Trace.Derived", key.Info.Sequence.GetValueOrDefault()), trace.Entropy, true));
            lines.Add(new TerminalLine(TerminalTone.Step, "payload",
                UiText.Format(test ? "Keygen.Trace.PayloadTest" : "Keygen.Trace.Payload",
                    key.Info.IssuedOn.ToString("dd/MM", CultureInfo.CurrentCulture)),
                trace.Payload, true));
            lines.Add(new TerminalLine(TerminalTone.Step, "sha-256",
                test ? "GALROZA-KEY-3-TEST ‖ payload" : "GALROZA-KEY-2 ‖ payload", trace.Digest, true));
            lines.Add(new TerminalLine(TerminalTone.Step, "ecdsa-p256", "r", trace.SignatureR, true));
            lines.Add(new TerminalLine(TerminalTone.Step, string.Empty, "s", trace.SignatureS, true));
            // The encoded key is cut to 29 characters for display.
            lines.Add(new TerminalLine(TerminalTone.Step, "base32",
                UiText.Format("Keygen.Trace.Base32", trace.Characters), Shorten(key.Text, 29)));
            // Each key is checked with the access object's public key and must come back with the
            // same serial, so the verify line reflects an actual check.
            var verified = LicenseKey.Verify(key.Text, _access.PublicKey);
            var ok = verified is not null && verified.Serial == key.Info.Serial;
            // The line carries the key's index, which matches its position in Results.
            lines.Add(new TerminalLine(ok ? TerminalTone.Ok : TerminalTone.Error, "verify",
                UiText.Get("Keygen.Trace.Verify"), ok ? "OK" : UiText.Get("Keygen.Trace.Failed"), KeyIndex: index));
        }
        return new TerminalRun(command, lines, keys.Count,
            UiText.Format(keys.Count == 1 ? "Keygen.Trace.DoneOne" : "Keygen.Trace.Done", keys.Count));
    }

    /// <summary>
    /// Terminal lines describing a certificate: its header, public point, a hex excerpt of its
    /// encoding, digest and the root's signature.
    /// </summary>
    private static List<TerminalLine> CertificateLines(ResellerCertificate certificate, string header, string name) =>
    [
        new TerminalLine(TerminalTone.Header, header, name, certificate.Id),
        new TerminalLine(TerminalTone.Step, "pubkey", "ecdsa-p256 · x ‖ y", certificate.PublicPoint, true),
        new TerminalLine(TerminalTone.Step, "cert",
            UiText.Format("Keygen.Trace.Cert",
                certificate.ValidFrom.ToString("dd/MM", CultureInfo.CurrentCulture),
                certificate.ValidUntil.ToString("dd/MM", CultureInfo.CurrentCulture),
                certificate.WeekQuota, certificate.HalfMonthQuota, certificate.MonthQuota),
            Convert.ToHexString(certificate.Encode().AsSpan(0, 20)), true),
        new TerminalLine(TerminalTone.Step, "sha-256", "GALROZA-CERT-1 ‖ cert", certificate.Digest, true),
        new TerminalLine(TerminalTone.Step, "ecdsa-p256", UiText.Get("Keygen.Trace.RootSigns"),
            certificate.SignatureHex[..64], true),
        new TerminalLine(TerminalTone.Step, string.Empty, "s", certificate.SignatureHex[64..], true)
    ];

    /// <summary>
    /// Saves the last run's keys as text, with the current local time in the suggested file name.
    /// </summary>
    /// <summary>
    /// Creates the reseller named in the form with the three quotas typed, saves the credential
    /// where the publisher chooses, and shows the pass-phrase that unlocks it, once.
    /// </summary>
    private void CreateReseller()
    {
        if (Session is not { } session) return;
        var quotas = new[] { ResellerWeekQuota, ResellerHalfQuota, ResellerMonthQuota }
            .Select(q => int.TryParse(q, NumberStyles.None, CultureInfo.CurrentCulture, out var n) && n > 0 ? n : 0).ToArray();
        if (quotas.Contains(0))
        {
            ResellerError = UiText.Get("Keygen.ResellerQuotaInvalid");
            return;
        }
        try
        {
            var created = session.CreateReseller(ResellerName.Trim(), quotas[0], quotas[1], quotas[2]);
            var path = _ui.AskSavePath($"{created.Name}.txt", UiText.Get("Keygen.ExportFilter"));
            if (path is not null) Write(path, created.CredentialText, "Keygen.ExportedTitle");
            CreatedFor = created.Name;
            CreatedPassphrase = created.Passphrase;
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or IOException)
        {
            ResellerError = exception.Message;
        }
    }

    private void Export()
    {
        var name = $"cles-galroza-{DateTime.Now:yyyyMMdd-HHmm}.txt";
        var path = _ui.AskSavePath(name, UiText.Get("Keygen.ExportFilter"));
        if (path is null) return;
        // Each key gets a line of serial, term, price and deadline, the two middle columns padded
        // to 10 characters, then its full text; entries are separated by blank lines.
        var lines = Results.Select(r => $"{r.Serial}  {r.Term,-10}  {r.Price,-10}  {r.Deadline}"
            + Environment.NewLine + r.Text + Environment.NewLine);
        Write(path, string.Join(Environment.NewLine, lines), "Keygen.ExportedTitle");
    }

    /// <summary>
    /// Writes the file and announces it by name; only file-access failures are caught and shown as
    /// a message.
    /// </summary>
    private void Write(string path, string text, string titleKey)
    {
        try
        {
            File.WriteAllText(path, text);
            _ui.Notify(new Toast(UiText.Get(titleKey), Path.GetFileName(path), Tone.Success, "✓"));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _ui.ShowMessage(UiText.Get("Keygen.ExportFailed"), exception.Message, Tone.Error);
        }
    }

    /// <summary>
    /// Flips a sale between paid and pending; any status other than paid becomes paid. The book
    /// reloads only when the write succeeds.
    /// </summary>
    private void ToggleSale(LedgerKey key)
    {
        if (Session is not { } session) return;
        try
        {
            session.Ledger.SetStatus(key.Serial, key.Status == SaleStatus.Paid ? SaleStatus.Pending : SaleStatus.Paid);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _ui.ShowMessage(UiText.Get("Keygen.ExportFailed"), exception.Message, Tone.Error);
            return;
        }
        LoadBook();
    }

    /// <summary>Writes a reseller's report for the month at the given offset from today.</summary>
    private void ExportReport(int monthOffset)
    {
        // Only a reseller session can export.
        if (Session is not { Role: KeygenRole.Reseller } session) return;
        // Only the year and month of the shifted date are used, so a clamped day from AddMonths
        // does not matter.
        var month = session.Today.AddMonths(monthOffset);
        // Every character not allowed in a file name becomes an underscore, so the name can be
        // used in the suggested path.
        var who = new string((session.ResellerName ?? "revendeur").Select(c =>
            Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        var path = _ui.AskSavePath(
            $"rapport-{who}-{month:yyyy-MM}.arxreport",
            UiText.Get("Keygen.ReportFilter"));
        if (path is null) return;
        // The session produces the report text for that month, and Write saves it.
        Write(path, session.ExportReport(month.Year, month.Month), "Keygen.ReportExported");
    }

    /// <summary>The reseller pastes a renewal or reset code signed by the root.</summary>
    private void ImportCode()
    {
        // Only a reseller session imports codes.
        if (Session is not { Role: KeygenRole.Reseller } session) return;
        var outcome = session.ImportCode(CodeInput);
        CodeTone = outcome == CodeImport.Added ? Tone.Success : Tone.Error;
        CodeMessage = UiText.Get($"Keygen.Code.{outcome}");
        if (outcome == CodeImport.Added)
        {
            // The field is cleared directly because the CodeInput setter would also erase the
            // message just set.
            _codeInput = string.Empty;
            Raise(nameof(CodeInput));
            ImportCodeCommand.Refresh();
            // When the session now has a certificate, its details play as a terminal run.
            if (session.Certificate is { } certificate)
            {
                Results.Clear();
                Raise(nameof(ResultsHeader));
                IsForging = true;
                var lines = CertificateLines(certificate,
                    UiText.Get($"Keygen.Kind.{certificate.Kind}"), session.ResellerName ?? string.Empty);
                lines.Add(new TerminalLine(TerminalTone.Ok, "verify",
                    UiText.Get("Keygen.Trace.RootVerified"), "OK"));
                RunStarted?.Invoke(new TerminalRun("galroza-forge cert import --id " + certificate.Id,
                    lines, 1, UiText.Get("Keygen.Trace.DoneImport")));
            }
        }
        // The book and certificate properties refresh whatever the outcome.
        LoadBook();
        Raise(nameof(CertificateLine));
        Raise(nameof(HasCertificate));
    }

    /// <summary>
    /// Renew and Reset differ only in the flag passed to SignCode.
    /// </summary>
    private void Renew(LedgerReseller reseller) => SignCode(reseller, renewal: true);

    private void Reset(LedgerReseller reseller) => SignCode(reseller, renewal: false);

    private void SignCode(LedgerReseller reseller, bool renewal)
    {
        // Only the root signs, and not while a run is playing.
        if (Session is not { Role: KeygenRole.Publisher } session || IsForging) return;
        var today = session.Today;
        // The renewal is described as covering the month after today's: from any day of a month,
        // next is the first day of the following month.
        var month = new DateOnly(today.Year, today.Month, 1);
        var next = month.AddMonths(1);
        var request = renewal
            ? new ConfirmRequest(UiText.Get("Keygen.RenewTitle"),
                UiText.Format("Keygen.RenewMessage", reseller.Name, MonthLabel(next.Year, next.Month)),
                UnpaidLines(session, reseller), UiText.Get("Keygen.RenewButton"))
            : new ConfirmRequest(UiText.Get("Keygen.ResetTitle"),
                UiText.Format("Keygen.ResetMessage", reseller.Name,
                    (int)ResellerCertificate.ResetLifetime.TotalMinutes),
                [], UiText.Get("Keygen.ResetButton"));
        // Nothing is signed if the user declines.
        if (!_ui.Confirm(request)) return;
        ResellerCertificate code;
        try
        {
            code = renewal ? session.Renew(reseller.KeyId) : session.Reset(reseller.KeyId);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _ui.ShowMessage(UiText.Get("Keygen.ExportFailed"), exception.Message, Tone.Error);
            return;
        }
        GeneratedCode = code.ToCode();
        // A reset's title shows when the code stops being valid: its signing time plus the reset
        // lifetime, in local time as hours and minutes.
        GeneratedCodeTitle = renewal
            ? UiText.Format("Keygen.RenewalCode", reseller.Name, MonthLabel(next.Year, next.Month))
            : UiText.Format("Keygen.ResetCode", reseller.Name,
                code.SignedAt.Add(ResellerCertificate.ResetLifetime).ToLocalTime().ToString("HH:mm",
                    CultureInfo.CurrentCulture));
        // Reloaded before the run starts, so the reseller rows show the new certificate.
        LoadBook();
        var lines = CertificateLines(code, UiText.Get($"Keygen.Kind.{code.Kind}"), reseller.Name);
        lines.Add(new TerminalLine(TerminalTone.Step, "base32",
            UiText.Format("Keygen.Trace.Base32", GeneratedCode.Length), Shorten(GeneratedCode, 29)));
        lines.Add(new TerminalLine(TerminalTone.Ok, "ready",
            UiText.Get(renewal ? "Keygen.Trace.SendRenewal" : "Keygen.Trace.SendReset"), "OK"));
        StartCertificateRun("galroza-forge sudo " + (renewal ? "renew" : "reset") + " --id " + reseller.KeyId,
            lines, UiText.Get("Keygen.Trace.DoneCode"));
    }

    /// <summary>
    /// One line per report of this reseller whose commission is not marked received, with its month
    /// and publisher share.
    /// </summary>
    private static List<string> UnpaidLines(KeygenSession session, LedgerReseller reseller) =>
        session.Ledger.Reports.Where(r => string.Equals(r.KeyId, reseller.KeyId,
                StringComparison.OrdinalIgnoreCase) && !r.CommissionReceived)
            .Select(r => UiText.Format("Keygen.UnpaidLine", MonthLabel(r.Year, r.Month),
                Money(r.PublisherCents))).ToList();

    /// <summary>
    /// Flips the received flag of one report for the root, then reloads so the figures and alerts
    /// follow.
    /// </summary>
    private void ToggleCommission(LedgerReport report)
    {
        if (Session is not { Role: KeygenRole.Publisher } session) return;
        session.Ledger.SetCommissionReceived(report.KeyId, report.Year, report.Month, !report.CommissionReceived);
        LoadBook();
    }

    /// <summary>Verifies a reseller's report file and lists its anomalies.</summary>
    private void ImportReport()
    {
        // Reads a report file chosen by the root, has the session check it, and reports the
        // outcome in ReportMessage and a terminal run.
        if (Session is not { Role: KeygenRole.Publisher } session) return;
        var path = _ui.AskOpenPath(UiText.Get("Keygen.ReportFilter"));
        if (path is null) return;
        ReportCheck check;
        try
        {
            // A file-read failure sets an error message and leaves the previous anomalies in
            // place.
            check = session.ImportReport(File.ReadAllText(path));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ReportTone = Tone.Error;
            ReportMessage = exception.Message;
            return;
        }
        ReportAnomalies.Clear();
        // A report that fails the check shows only its problem, with no anomalies and no terminal
        // run.
        if (!check.IsGenuine)
        {
            ReportTone = Tone.Error;
            ReportMessage = UiText.Get($"Keygen.Report.{check.Problem}");
            return;
        }
        foreach (var anomaly in check.Anomalies)
            ReportAnomalies.Add(UiText.Format($"Keygen.Anomaly.{anomaly.Code}", anomaly.Detail));
        // A genuine report with anomalies is shown as a warning rather than a success.
        ReportTone = check.Anomalies.Count == 0 ? Tone.Success : Tone.Warning;
        ReportMessage = UiText.Format("Keygen.ReportChecked", check.ResellerName ?? string.Empty,
            MonthLabel(check.Year, check.Month), check.Lines.Count, Money(check.PriceCents),
            Money(check.PublisherCents));
        // The book reloads so the report list and root figures are rebuilt after the import.
        LoadBook();
        // These lines are reached only when the check found the report genuine, so the certificate
        // and signature lines are always shown as passed.
        var lines = new List<TerminalLine>
        {
            new(TerminalTone.Header, "REPORT", check.ResellerName ?? string.Empty, check.KeyId ?? string.Empty),
            new(TerminalTone.Ok, "certs", UiText.Get("Keygen.Trace.CertsVerified"), "ROOT ✓"),
            new(TerminalTone.Ok, "signature", UiText.Get("Keygen.Trace.ReportSigned"), "SUDO ✓")
        };
        // One line per report entry, numbered with two-digit sequences, with its term, client and
        // price split.
        foreach (var line in check.Lines)
            lines.Add(new TerminalLine(TerminalTone.Step, $"#{line.Sequence:00}",
                TermLabel(line.DurationDays) + " · " + line.Client,
                UiText.Format("Keygen.Trace.PriceValue", Money(line.PriceCents), Money(line.PublisherCents))));
        foreach (var anomaly in ReportAnomalies)
            lines.Add(new TerminalLine(TerminalTone.Error, "anomaly", anomaly, "!"));
        // The total line turns to an error tone when any anomaly was found.
        lines.Add(new TerminalLine(check.Anomalies.Count == 0 ? TerminalTone.Ok : TerminalTone.Error,
            "total", MonthLabel(check.Year, check.Month),
            UiText.Format("Keygen.Trace.PriceValue", Money(check.PriceCents), Money(check.PublisherCents))));
        StartCertificateRun("galroza-forge report verify \"" + Path.GetFileName(path) + "\"", lines,
            UiText.Get("Keygen.Trace.DoneReport"));
    }

    /// <summary>
    /// Shared start for non-key runs: clears Results so the keys of an earlier run are not shown,
    /// then locks commands before raising the run.
    /// </summary>
    private void StartCertificateRun(string command, IReadOnlyList<TerminalLine> lines, string done)
    {
        Results.Clear();
        Raise(nameof(ResultsHeader));
        IsForging = true;
        RunStarted?.Invoke(new TerminalRun(command, lines, 1, done));
    }

    /// <summary>
    /// Text longer than the limit is cut and gets an ellipsis, so 40 characters at a limit of 29
    /// show as 29 plus the ellipsis.
    /// </summary>
    private static string Shorten(string text, int length) =>
        text.Length <= length ? text : text[..length] + "…";

    /// <summary>
    /// Re-evaluates every command that has a condition; the passphrase, code and lock commands have
    /// none.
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

    /// <summary>
    /// A null day count is the lifetime label; otherwise the day-count resource is used.
    /// </summary>
    public static string TermLabel(int? days) => days is null
        ? UiText.Get("Keygen.Term.LifetimeShort")
        : UiText.Format("Keygen.Term.Days", days.Value);

    /// <summary>
    /// Cents to euros with grouping and two decimals in the current culture, followed by a no-break
    /// space and the euro sign; 123456 becomes 1,234.56 in an English culture.
    /// </summary>
    public static string Money(long cents) => (cents / 100m).ToString("N2", CultureInfo.CurrentCulture) + "\u00A0€";

    /// <summary>Upper-cased month name and year.</summary>
    public static string MonthLabel(int year, int month)
    {
        var culture = CultureInfo.CurrentCulture;
        // The month name and year are taken from the first of that month in the current culture,
        // then upper-cased with that culture's rules.
        return new DateTime(year, month, 1).ToString("MMMM yyyy", culture).ToUpper(culture);
    }

    public static void Copy(IUserInteraction ui, string text, string message)
    {
        // Copies first, then shows a toast with the caller's message.
        ui.CopyText(text);
        ui.Notify(new Toast(UiText.Get("Keygen.CopiedTitle"), message, Tone.Accent, "⧉"));
    }

    /// <summary>
    /// Plain two-decimal text without grouping or symbol, so ParseCents can read it back: 1500
    /// cents becomes 15.00, or 15,00 where the comma is the decimal sign.
    /// </summary>
    public static string MoneyInput(int cents) => (cents / 100m).ToString("0.00", CultureInfo.CurrentCulture);

    /// <summary>
    /// Callback handed to each reseller row; it opens the notebook on that reseller's key id.
    /// </summary>
    private void OpenResellerNotes(LedgerReseller r) =>
        OpenNotes(r.KeyId);
}
