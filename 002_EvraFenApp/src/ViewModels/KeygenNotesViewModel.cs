/*
 * Drives the Notes screen for a publisher session: a filtered notes list, a form that adds or
 * edits notes, and one price sheet per ledger reseller. KeygenNotesViewModel reads notes and saved
 * prices from the access object's notebook. It wraps each note in a row and each reseller in a
 * PriceSheetViewModel, then copies matching rows into Notes by tab, reseller key and search text.
 * Every change runs through Write, which applies it to the notebook and then rebuilds everything
 * with Load. Price cells report each edit through a callback so their sheet's save command
 * re-checks, and that command calls back into SavePrices.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Licensing;

namespace EvraFen.App.ViewModels;

/// <summary>One term's price for a reseller, with unsaved edits.</summary>
public sealed class PriceCellViewModel : ObservableObject
{
    /// <summary>
    /// Runs after each accepted edit of Input; the owning sheet passes a lambda that refreshes its
    /// SaveCommand.
    /// </summary>
    private readonly Action _changed;
    private string _input;
    /// <summary>
    /// Without this flag, a term with no agreed price would count as changed at once, because its
    /// input starts at the minimum while Agreed is null.
    /// </summary>
    private bool _edited;

    public PriceCellViewModel(int days, int? agreed, Action changed)
    {
        _changed = changed;
        Days = days;
        Agreed = agreed;
        Minimum = ResellerPricing.MinimumCents(days);
        Label = KeygenViewModel.TermLabel(days);
        // The field starts with the agreed price or, when there is none, the term's minimum,
        // formatted for editing.
        _input = KeygenViewModel.MoneyInput(agreed ?? Minimum);
    }

    public int Days { get; }
    public string Label { get; }

    /// <summary>Null when the term keeps its default price.</summary>
    public int? Agreed { get; }

    public int Minimum { get; }

    public string Input
    {
        get => _input;
        set
        {
            // Set returns true only for a real change, so retyping the same text neither marks the
            // cell edited nor refreshes the sheet; null is stored as an empty string.
            if (Set(ref _input, value ?? string.Empty, nameof(Input)))
            {
                _edited = true;
                Raise(nameof(Hint));
                Raise(nameof(BelowMinimum));
                Raise(nameof(IsInvalid));
                Raise(nameof(IsChanged));
                _changed();
            }
        }
    }

    /// <summary>The parsed price, or null while the field does not hold one.</summary>
    public int? Cents => KeygenViewModel.ParseCents(Input);

    /// <summary>True while a price is entered and below the floor.</summary>
    public bool BelowMinimum => Cents is { } cents && cents < Minimum;

    /// <summary>
    /// Unlike BelowMinimum, this is also true when the field does not parse.
    /// </summary>
    public bool IsInvalid => Cents is not { } cents || cents < Minimum;

    /// <summary>
    /// Comparing nullable ints means typing the agreed value back clears the change. With no agreed
    /// price, any edited value counts as a change, and so does unparsable text, since null then
    /// differs from... no, null equals a null Agreed.
    /// </summary>
    public bool IsChanged => _edited && Cents != Agreed;

    /// <summary>
    /// Picks one of three messages: text that does not parse, a price under the floor (the minimum
    /// is shown), or the price split into publisher and reseller parts by ResellerPricing.
    /// </summary>
    public string Hint => Cents is not { } cents
        ? UiText.Get("Keygen.PriceInvalid")
        : cents < Minimum
            ? UiText.Format("Keygen.Prices.BelowMinimum", KeygenViewModel.Money(Minimum))
            : UiText.Format("Keygen.Prices.Share", 30,
                KeygenViewModel.Money(ResellerPricing.PublisherCents(cents)),
                KeygenViewModel.Money(ResellerPricing.ResellerCents(cents)));
}

/// <summary>One reseller's agreed prices and how they changed.</summary>
public sealed class PriceSheetViewModel
{
    /// <summary>
    /// Only the newest five changes are listed.
    /// </summary>
    private const int HistoryShown = 5;

    public PriceSheetViewModel(LedgerReseller reseller, ResellerPriceSheet? sheet, int noteCount, KeygenNotesViewModel owner)
    {
        Name = reseller.Name;
        KeyId = reseller.KeyId;
        // Three cells in fixed order, for 7, 15 and 30 days, fed from the sheet's week, half-month
        // and month prices. The ?. covers the moment before SaveCommand is assigned below.
        Cells =
        [
            new(7, sheet?.WeekCents, () => SaveCommand?.Refresh()),
            new(15, sheet?.HalfMonthCents, () => SaveCommand?.Refresh()),
            new(30, sheet?.MonthCents, () => SaveCommand?.Refresh()),
        ];
        // Enabled when at least one cell changed and every changed cell parses at or above its
        // minimum. An untouched cell whose stored price is under the minimum does not block
        // saving.
        SaveCommand = new RelayCommand(() => owner.SavePrices(this),
            () => Cells.Any(c => c.IsChanged) && Cells.Where(c => c.IsChanged).All(c => !c.IsInvalid));
        IReadOnlyList<PriceChange> changes = sheet?.History ?? [];
        // History is read as oldest first: the status takes its date from the last entry, and the
        // list below reverses it.
        Status = changes.Count == 0
            ? UiText.Get("Keygen.Prices.None")
            : UiText.Format("Keygen.Prices.Since", changes[^1].At.LocalDateTime.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture));
        var history = new List<string>();
        // With eight recorded changes, the list shows the eighth down to the fourth, newest first.
        // A change with no previous price shows a dash for the old value.
        history.AddRange(changes.Reverse().Take(HistoryShown).Select(change => UiText.Format("Keygen.Prices.Change",
            change.At.LocalDateTime.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture),
            KeygenViewModel.TermLabel(change.DurationDays),
            change.FromCents is { } from ? KeygenViewModel.Money(from) : "—",
            KeygenViewModel.Money(change.ToCents))));
        History = history.AsReadOnly();
        NotesLabel = UiText.Format("Keygen.Notes.Count", noteCount);
        NotesCommand = new RelayCommand(() => owner.ShowReseller(KeyId));
    }

    public string Name { get; }
    public string KeyId { get; }
    public IReadOnlyList<PriceCellViewModel> Cells { get; }
    public string Status { get; }
    public IReadOnlyList<string> History { get; }
    public string NotesLabel { get; }
    public RelayCommand SaveCommand { get; }
    public RelayCommand NotesCommand { get; }
}

/// <summary>The Notes screen: the notebook and what each reseller pays.</summary>
public sealed class KeygenNotesViewModel : ObservableObject
{
    /// <summary>
    /// Key of the tab that keeps only notes flagged IsOpenError; the other tabs use an empty key or
    /// a NoteKind name.
    /// </summary>
    public const string OpenFilterKey = "open";

    private readonly KeygenAccess _access;
    private readonly IUserInteraction _ui;
    private readonly List<NoteRowViewModel> _all = [];
    private string _filter = string.Empty;
    private string _search = string.Empty;
    /// <summary>
    /// Reseller key id, compared without regard to case; null shows notes for all resellers.
    /// </summary>
    private string? _resellerFilter;
    private NoteKind _formKind;
    private ResellerOption? _formReseller;
    private string _formText = string.Empty;
    /// <summary>
    /// Id of the note being edited; null puts the form in add mode.
    /// </summary>
    private string? _editingId;
    private string? _error;
    private string? _damaged;

    public ObservableCollection<TabFilter> Filters { get; } = [];
    public ObservableCollection<TabFilter> KindOptions { get; } = [];
    public ObservableCollection<ResellerOption> ResellerOptions { get; } = [];
    public ObservableCollection<NoteRowViewModel> Notes { get; } = [];
    public ObservableCollection<PriceSheetViewModel> Prices { get; } = [];

    public KeygenNotesViewModel(KeygenAccess access, IUserInteraction ui)
    {
        _access = access;
        _ui = ui;
        // Adding or saving a note needs a publisher session, non-blank text and a notebook that is
        // not marked damaged.
        SaveCommand = new RelayCommand(Save, () => Session is { Role: KeygenRole.Publisher }
            && FormText.Trim().Length > 0 && _damaged is null);
        CancelEditCommand = new RelayCommand(CancelEdit);
        ClearResellerFilterCommand = new RelayCommand(() => ResellerFilter = null);
        // Filters hold All (empty key), Open, and then one tab per NoteKind; KindOptions hold the
        // kinds alone, for the form.
        Filters.Add(new TabFilter(string.Empty, UiText.Get("Filter.All"), OnFilter));
        Filters.Add(new TabFilter(OpenFilterKey, UiText.Get("Keygen.Notes.FilterOpen"), OnFilter));
        foreach (NoteKind kind in Enum.GetValues<NoteKind>())
        {
            Filters.Add(new TabFilter(kind.ToString(), UiText.Get($"Keygen.NoteKind.{kind}"), OnFilter));
            KindOptions.Add(new TabFilter(kind.ToString(), UiText.Get($"Keygen.NoteKind.{kind}"), OnKind));
        }
        Filters[0].Restore();
        KindOptions.First(k => k.Key == _formKind.ToString()).Restore();
    }

    /// <summary>
    /// Raised only after a successful Write, once the reload is done.
    /// </summary>
    public event Action? Changed;

    private KeygenSession? Session => _access.Session;

    public string Search
    {
        get => _search;
        set
        {
            if (Set(ref _search, value ?? string.Empty, nameof(Search)))
            {
                ApplyFilter();
            }
        }
    }

    public string? ResellerFilter
    {
        get => _resellerFilter;
        private set
        {
            if (Set(ref _resellerFilter, value, nameof(ResellerFilter)))
            {
                Raise(nameof(ResellerFilterText));
                ApplyFilter();
            }
        }
    }

    /// <summary>
    /// Shows the raw key id when the ledger has no reseller with that key.
    /// </summary>
    public string? ResellerFilterText => ResellerFilter is null
        ? null
        : UiText.Format("Keygen.Notes.ResellerFilter", NameOf(ResellerFilter) ?? ResellerFilter);

    public NoteKind FormKind => _formKind;

    public ResellerOption? FormReseller
    {
        get => _formReseller;
        set => Set(ref _formReseller, value, nameof(FormReseller));
    }

    public string FormText
    {
        get => _formText;
        set
        {
            if (Set(ref _formText, value ?? string.Empty, nameof(FormText)))
            {
                Error = null;
                SaveCommand.Refresh();
            }
        }
    }

    public bool IsEditing => _editingId is not null;

    public string FormTitle => UiText.Get(IsEditing ? "Keygen.Notes.EditTitle" : "Keygen.Notes.NewTitle");

    public string SaveLabel => UiText.Get(IsEditing ? "Keygen.Notes.SaveEdit" : "Keygen.Notes.Add");

    public string? Error
    {
        get => _error;
        private set => Set(ref _error, value, nameof(Error));
    }

    /// <summary>Set when the notebook file on disk is unreadable.</summary>
    public string? Damaged
    {
        get => _damaged;
        private set => Set(ref _damaged, value, nameof(Damaged));
    }

    public string Summary => UiText.Format("Keygen.Notes.Summary", _all.Count,
        _all.Count(n => n.Note.IsOpenError));

    public bool IsEmpty => _all.Count == 0;

    /// <summary>
    /// Tells "filters hid everything" apart from an empty notebook, which IsEmpty reports.
    /// </summary>
    public bool NoMatch => _all.Count > 0 && Notes.Count == 0;

    public bool HasPrices => Prices.Count > 0;

    public RelayCommand SaveCommand { get; }

    public RelayCommand CancelEditCommand { get; }

    public RelayCommand ClearResellerFilterCommand { get; }

    /// <summary>
    /// Rebuilds notes, reseller options and price sheets from the session and the notebook. A
    /// session that is not a publisher's gets empty lists and no damage message.
    /// </summary>
    public void Load()
    {
        _all.Clear();
        Prices.Clear();
        ResellerOptions.Clear();
        KeygenSession? session = Session;
        if (session?.Role != KeygenRole.Publisher)
        {
            Damaged = null;
            ApplyFilter();
            RaiseAll();
            return;
        }
        KeygenNotebook notebook = _access.Notebook;
        Damaged = notebook.IsDamaged ? UiText.Format("Keygen.Notes.Damaged", notebook.File) : null;
        IReadOnlyList<LedgerReseller> resellers = session.Ledger.Resellers;
        IReadOnlyList<KeygenNote> notes = notebook.Notes;
        DateTimeOffset now = session.Now;
        ResellerOptions.Add(new ResellerOption(null, UiText.Get("Keygen.Notes.NoReseller")));
        foreach (LedgerReseller reseller in resellers.OrderBy(r => r.Name, StringComparer.CurrentCulture))
        {
            ResellerOptions.Add(new ResellerOption(reseller.KeyId, reseller.Name));
        }
        // Keeps the chosen reseller across reloads while its key still exists; otherwise it falls
        // back to the "no reseller" entry at index 0.
        FormReseller = ResellerOptions.FirstOrDefault(o => Same(o.KeyId, _formReseller?.KeyId)) ?? ResellerOptions[0];
        foreach (KeygenNote note in KeygenNotebook.Ordered(notes))
        {
            // Each row gets the reseller's ledger name, the raw key when the ledger lacks it, or
            // null for a note with no reseller.
            _all.Add(new NoteRowViewModel(note, note.ResellerKeyId is { } id ? NameOf(id) ?? id : null, now, this));
        }
        // Price sheets appear in reverse ledger order, each with its count of notes for that
        // reseller.
        foreach (LedgerReseller reseller in resellers.Reverse())
        {
            Prices.Add(new PriceSheetViewModel(reseller, notebook.PriceSheet(reseller.KeyId),
                notes.Count(n => Same(n.ResellerKeyId, reseller.KeyId)), this));
        }
        // A reseller filter that matches no ledger reseller and no note is dropped so the list
        // does not stay empty. The field is written directly because RaiseAll below raises
        // ResellerFilter and its text.
        if (_resellerFilter is { } filter
            && !resellers.Any(r => Same(r.KeyId, filter)) && !notes.Any(n => Same(n.ResellerKeyId, filter)))
        {
            _resellerFilter = null;
        }
        // If the note being edited no longer exists, the form goes back to add mode.
        if (_editingId is { } editing && notes.All(n => n.Id != editing))
        {
            CancelEdit();
        }
        ApplyFilter();
        RaiseAll();
    }

    /// <summary>Shows only one reseller's notes.</summary>
    public void ShowReseller(string keyId)
    {
        // Selects the All tab and clears the search field directly, so ApplyFilter runs once,
        // through the ResellerFilter setter.
        Filters[0].IsSelected = true;
        _search = string.Empty;
        Raise(nameof(Search));
        // Nulling the field first makes the setter see a change even when this key is already set,
        // so the filter is always reapplied.
        _resellerFilter = null;
        ResellerFilter = keyId;
        // Pre-selects the reseller in the form only when no note is being edited or drafted.
        if (!IsEditing && FormText.Trim().Length == 0)
        {
            FormReseller = ResellerOptions.FirstOrDefault(o => Same(o.KeyId, keyId)) ?? FormReseller;
        }
    }

    internal void BeginEdit(NoteRowViewModel row)
    {
        // Set first, so everything raised by the form updates below already sees edit mode.
        _editingId = row.Id;
        SelectKind(row.Kind);
        FormReseller = ResellerOptions.FirstOrDefault(o => Same(o.KeyId, row.Note.ResellerKeyId))
            ?? ResellerOptions.FirstOrDefault();
        FormText = row.Text;
        RaiseForm();
    }

    internal void TogglePin(NoteRowViewModel row)
    {
        Write(notebook => notebook.SetPinned(row.Id, !row.IsPinned));
    }

    internal void ToggleResolved(NoteRowViewModel row)
    {
        Write(notebook => notebook.SetResolved(row.Id, !row.IsResolved, Session!.Now));
    }

    internal void Delete(NoteRowViewModel row)
    {
        // A 300-character note is previewed as its first 120 characters followed by an ellipsis.
        string preview = row.Text.Length > 120 ? row.Text[..120] + "…" : row.Text;
        if (!_ui.Confirm(new ConfirmRequest(UiText.Get("Keygen.Notes.DeleteTitle"),
            UiText.Get("Keygen.Notes.DeleteMessage"), [preview],
            UiText.Get("Keygen.Notes.Delete"), true)))
        {
            return;
        }
        // Deleting the note being edited resets the form first.
        if (_editingId == row.Id)
        {
            CancelEdit();
        }
        Write(notebook => notebook.Delete(row.Id));
    }

    internal void SavePrices(PriceSheetViewModel sheet)
    {
        // Repeats the sheet command's checks, since the method can be reached without going
        // through CanExecute.
        List<PriceCellViewModel> changed = sheet.Cells.Where(c => c.IsChanged).ToList();
        if (changed.Count == 0 || changed.Any(c => c.IsInvalid) || Session is not { } session)
        {
            return;
        }
        // All changed terms are written in one Write, so Load runs once after them all; the toast
        // appears only on success.
        if (Write(notebook =>
        {
            foreach (PriceCellViewModel cell in changed)
            {
                // Cents is not null here because no changed cell is invalid.
                notebook.SetPrice(sheet.KeyId, cell.Days, cell.Cents!.Value, session.Now);
            }
        }))
        {
            _ui.Notify(new Toast(UiText.Format("Keygen.Prices.SavedTitle", sheet.Name),
                UiText.Get("Keygen.Prices.SavedMessage"), Tone.Success, "€"));
        }
    }

    private void Save()
    {
        KeygenSession? session = Session;
        if (session is null)
        {
            return;
        }
        string text = FormText.Trim();
        // Text longer than 4000 characters after trimming is rejected with an error, and nothing
        // is written.
        if (text.Length > 4000)
        {
            Error = UiText.Format("Keygen.Notes.TooLong", 4000);
            return;
        }
        // Copies the form state into locals, so the write uses the values as they stood when Save
        // started.
        string? editing = _editingId;
        NoteKind kind = _formKind;
        string? reseller = FormReseller?.KeyId;
        if (Write(notebook =>
        {
            if (editing is null)
            {
                notebook.Add(kind, text, reseller, session.Now);
            }
            else
            {
                notebook.Edit(editing, kind, text, reseller, session.Now);
            }
        }))
        {
            // The form is cleared only on success; after a failure the text stays for another try.
            _editingId = null;
            FormText = string.Empty;
            RaiseForm();
        }
    }

    private void CancelEdit()
    {
        _editingId = null;
        FormText = string.Empty;
        RaiseForm();
    }

    /// <summary>
    /// Only IO, access, invalid-data and argument errors are caught: they show a message (the
    /// damage text for invalid data), reload and return false. Any other exception propagates. On
    /// success the screen reloads and Changed is raised.
    /// </summary>
    private bool Write(Action<KeygenNotebook> change)
    {
        try
        {
            change(_access.Notebook);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            _ui.ShowMessage(UiText.Get("Keygen.Notes.SaveFailedTitle"),
                ex is InvalidDataException ? UiText.Format("Keygen.Notes.Damaged", _access.Notebook.File) : ex.Message,
                Tone.Error);
            // Reloads after a failure too, so the screen shows what the notebook now holds.
            Load();
            return false;
        }
        Load();
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// The tabs act as one choice: picking one deselects all the others.
    /// </summary>
    private void OnFilter(TabFilter filter)
    {
        _filter = filter.Key;
        foreach (TabFilter other in Filters.Where(f => !ReferenceEquals(f, filter)))
        {
            other.IsSelected = false;
        }
        ApplyFilter();
    }

    private void OnKind(TabFilter option)
    {
        foreach (TabFilter other in KindOptions.Where(k => !ReferenceEquals(k, option)))
        {
            other.IsSelected = false;
        }
        // The key was made from the enum name, so parsing it gives the same value back.
        _formKind = Enum.Parse<NoteKind>(option.Key);
        Raise(nameof(FormKind));
    }

    private void SelectKind(NoteKind kind)
    {
        KindOptions.First(k => k.Key == kind.ToString()).IsSelected = true;
    }

    private void ApplyFilter()
    {
        var search = _search.Trim();
        Notes.Clear();
        foreach (NoteRowViewModel row in _all.Where(r => Matches(r, search)))
        {
            Notes.Add(row);
        }
        Raise(nameof(NoMatch));
    }

    private bool Matches(NoteRowViewModel row, string search)
    {
        // An empty filter passes every row. The Open key keeps only IsOpenError notes, and any
        // other key is compared with the kind's name.
        if (_filter.Length > 0 && (_filter == OpenFilterKey ? !row.Note.IsOpenError : row.Kind.ToString() != _filter))
        {
            return false;
        }
        if (_resellerFilter is { } keyId && !Same(row.Note.ResellerKeyId, keyId))
        {
            return false;
        }
        // A blank search matches everything. Otherwise the text, reseller name or kind label must
        // contain it, ignoring case under the current culture.
        return search.Length == 0
            || row.Text.Contains(search, StringComparison.CurrentCultureIgnoreCase)
            || (row.Reseller?.Contains(search, StringComparison.CurrentCultureIgnoreCase) ?? false)
            || row.KindLabel.Contains(search, StringComparison.CurrentCultureIgnoreCase);
    }

    private string? NameOf(string keyId)
    {
        KeygenSession? session = Session;
        return session?.Ledger.Resellers.FirstOrDefault(r => Same(r.KeyId, keyId))?.Name;
    }

    /// <summary>
    /// Key ids are compared ordinally without regard to case.
    /// </summary>
    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private void RaiseForm()
    {
        Error = null;
        Raise(nameof(IsEditing));
        Raise(nameof(FormTitle));
        Raise(nameof(SaveLabel));
        SaveCommand.Refresh();
    }

    private void RaiseAll()
    {
        Raise(nameof(Summary));
        Raise(nameof(IsEmpty));
        Raise(nameof(NoMatch));
        Raise(nameof(HasPrices));
        Raise(nameof(ResellerFilter));
        Raise(nameof(ResellerFilterText));
        SaveCommand.Refresh();
    }
}
