/*
 * Builds a filtered, ranked list of palette actions from a delegate-supplied source. Open takes a
 * fresh snapshot of the items, clears the query and filters, and each later Query change filters
 * again. Filter passes the query and each item's text through Normalize, keeps items whose
 * combined text contains every query word, ranks them, and keeps at most MaxResults. Move and
 * SelectedIndex keep the selection inside the results, and RunSelected or Run close the palette
 * before invoking the item's action.
 */
using System.Collections.ObjectModel;
using System.Text;
using EvraFen.App.Mvvm;

namespace EvraFen.App.ViewModels;

/// Palette de commandes FENLELIN. Filtrage tolerant des accents (OIK = oïk).
public sealed record PaletteItem(
    string Title,
    string Detail,
    string Icon,
    PaletteKind Kind,
    Action Run,
    string Keywords = "");

public sealed class CommandPaletteViewModel : ObservableObject
{
    /// <summary>
    /// Called on each Open, so the items shown stay the same between opens even if the source
    /// changes.
    /// </summary>
    private readonly Func<IReadOnlyList<PaletteItem>> _source;
    public const int MaxResults = 12;
    private IReadOnlyList<PaletteItem> _items = Array.Empty<PaletteItem>();
    private bool _isOpen;
    private string _query = string.Empty;
    private int _selectedIndex;

    public CommandPaletteViewModel(Func<IReadOnlyList<PaletteItem>> source)
    {
        _source = source;
        Results = new ObservableCollection<PaletteItem>();
    }

    public bool IsOpen
    {
        get => _isOpen;
        private set => Set(ref _isOpen, value);
    }

    public string Query
    {
        get => _query;
        set
        {
            // A null query is stored as empty, and filtering reruns only when Set reports a
            // change.
            if (Set(ref _query, value ?? string.Empty))
            {
                Filter();
            }
        }
    }

    public ObservableCollection<PaletteItem> Results { get; }

    /// -1 quand il n'y a aucun resultat cliquable.
    public int SelectedIndex
    {
        get => _selectedIndex;
        // Clamped rather than wrapped: with 5 results, 7 becomes 4 and -1 becomes 0, while an
        // empty list always gives -1.
        set => Set(ref _selectedIndex, Results.Count == 0 ? -1 : Math.Clamp(value, 0, Results.Count - 1));
    }

    /// Alerte affichee quand la palette est ouverte sans aucun resultat.
    public bool HasNoResult => IsOpen && Results.Count == 0;

    public void Toggle()
    {
        if (IsOpen) { Close(); }
        else { Open(); }
    }

    public void Open()
    {
        _items = _source();
        // Assigning the field skips the Query setter, so Filter runs only once, below, against the
        // new snapshot, and Raise still updates the bound text.
        _query = string.Empty;
        Raise(nameof(Query));
        // Set before Filter so the HasNoResult notification raised there sees the palette as open.
        IsOpen = true;
        Filter();
    }

    public void Close()
    {
        IsOpen = false;
        // HasNoResult depends on IsOpen but is not raised by its setter, so it is raised here.
        Raise(nameof(HasNoResult));
    }

    public void Move(int delta) => SelectedIndex += delta;

    public void RunSelected()
    {
        if (SelectedIndex >= 0 && SelectedIndex < Results.Count)
        {
            Run(Results[SelectedIndex]);
        }
    }

    public void Run(PaletteItem item)
    {
        // The palette is already closed when the action runs, even if the action throws.
        Close();
        item.Run();
    }

    private void Filter()
    {
        // An empty query gives no words, so All is true for every item and ordering falls back to
        // Kind.
        string[] words = Normalize(_query).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // With words, rank 0 is a title starting with the first word, 1 a title containing it, and
        // 2 a match only in detail or keywords; for "disk", "Disk cleanup" ranks 0 and "Clean
        // disk" ranks 1.
        var filtered = _items
            .Select(item => new
            {
                item,
                Title = Normalize(item.Title),
                Haystack = Normalize($"{item.Title} {item.Detail} {item.Keywords}"),
            })
            .Where(x => words.All(w => x.Haystack.Contains(w, StringComparison.Ordinal)))
            .OrderBy(x => words.Length == 0
                ? (int)x.item.Kind
                : x.Title.StartsWith(words[0], StringComparison.Ordinal) ? 0
                : x.Title.Contains(words[0], StringComparison.Ordinal) ? 1 : 2)
            .ThenBy(x => x.item.Kind)
            .ThenBy(x => x.Title, StringComparer.Ordinal)
            .Take(MaxResults)
            .Select(x => x.item)
            .ToList();
        Results.Clear();
        foreach (PaletteItem item in filtered)
        {
            Results.Add(item);
        }
        // Selects the first result, or -1 through the setter when nothing matched.
        SelectedIndex = 0;
        Raise(nameof(HasNoResult));
    }

    /// Minuscules + accents retires, comme l'interface (OIK = oik).
    public static string Normalize(string text)
    {
        // FormD splits "É" into "E" plus a combining accent. Removing the NonSpacingMark
        // characters and recomposing turns "Été" into "ete".
        string decomposed = text.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        foreach (char c in decomposed)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                builder.Append(c);
            }
        }
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }
}
