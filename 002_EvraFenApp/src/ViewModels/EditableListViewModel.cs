/*
 * Keeps a list of text entries with no duplicates that differ only by letter case, and lets the
 * user add, remove or replace them all from multiline text. For executables, a typed or picked
 * entry becomes a bare file name ending in .exe. In full-path mode it is kept only if it is a
 * fully qualified .exe path. After every change, Text, Values and IsEmpty are raised and then the
 * owner's callback runs, so the owner sees the settled list.
 */
using System.IO;
using System.Collections.ObjectModel;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;

namespace EvraFen.App.ViewModels;

/// <summary>
/// Editable text list with per-item remove and append.
/// </summary>
public sealed partial class EditableListViewModel : ObservableObject
{
    private readonly Action _changed;
    private readonly IUserInteraction? _ui;
    private readonly bool _executables;
    private readonly bool _fullPaths;
    private string _newItem = string.Empty;

    public ObservableCollection<EditableListItem> Items { get; } = [];

    public EditableListViewModel(Action changed, IUserInteraction? ui, bool executables, bool fullPaths = false)
    {
        _changed = changed;
        _ui = ui;
        _executables = executables;
        _fullPaths = fullPaths;
        // Add stays disabled while NewItem is blank or only whitespace, and the NewItem setter
        // refreshes it after each edit.
        AddCommand = new RelayCommand(Add, () => NewItem.Trim().Length > 0);
        BrowseCommand = new RelayCommand(Browse, () => _ui is not null && _executables);
    }

    public string NewItem
    {
        get => _newItem;
        set
        {
            if (Set(ref _newItem, value))
            {
                AddCommand.Refresh();
            }
        }
    }

    public RelayCommand AddCommand { get; }
    public RelayCommand BrowseCommand { get; }
    public bool CanBrowse => _ui is not null && _executables;
    public bool IsEmpty => Items.Count == 0;
    public IReadOnlyList<string> Values => [.. Items.Select(i => i.Value)];

    /// <summary>Display text, one element per line.</summary>
    public string Text
    {
        get => string.Join(Environment.NewLine, Values);
        // Splits on CR and LF, trims each line and drops empty ones, so "a.exe\r\n\r\n b.exe "
        // becomes "a.exe" and "b.exe".
        set => Replace(value.Split(
            ['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    public void Replace(IEnumerable<string> values)
    {
        Items.Clear();
        // Values go in without Normalize, so pasted names are not forced to .exe. Among case-only
        // duplicates, the first spelling wins.
        foreach (var value in values.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            Items.Add(Item(value));
        }

        Notify();
    }

    private void Add()
    {
        var value = Normalize(NewItem);
        // The input is cleared before the checks, so a rejected or duplicate entry also empties
        // the box.
        NewItem = string.Empty;
        if (value.Length == 0 || Items.Any(i => string.Equals(i.Value, value, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        Items.Add(Item(value));
        Notify();
    }

    private void Browse()
    {
        var picked = _ui?.AskOpenPath(UiText.Get("List.BrowseFilter"));
        if (picked is not null)
        {
            NewItem = picked;
            // Routing the picked path through NewItem and Add applies the same normalization and
            // duplicate check as typing.
            Add();
        }
    }

    /// Executable element: file name with `.exe` forced, or a fully qualified `.exe` path.
    private string Normalize(string raw)
    {
        var v = raw.Trim().Trim('"');
        if (!_executables || v.Length == 0)
        {
            return v;
        }

        if (_fullPaths)
        {
            // Anything that is not fully qualified or lacks .exe becomes empty, and Add then
            // ignores it.
            return Path.IsPathFullyQualified(v) && v.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? v : string.Empty;
        }

        // For example, "C:\Games\foo" becomes "foo.exe", while "bar.EXE" stays as it is.
        v = Path.GetFileName(v);
        return v.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? v : v + ".exe";
    }

    private EditableListItem Item(string value)
    {
        // The variable is declared first so the remove lambda can capture it and remove this exact
        // instance.
        EditableListItem item = null!;
        item = new EditableListItem(value, new RelayCommand(() =>
        {
            Items.Remove(item);
            Notify();
        }));
        return item;
    }

    private void Notify()
    {
        Raise(nameof(Text));
        Raise(nameof(Values));
        Raise(nameof(IsEmpty));
        _changed();
    }
}
