/*
 * Keeps an editable list of strings without case-insensitive duplicates, filled by typing, by a
 * file dialog or by replacing the whole text. Add and Browse normalize the input, and in
 * executable mode reduce it to a bare file name ending in .exe. Every change raises Text, Values
 * and IsEmpty and then calls the supplied callback. Each item carries its own remove command,
 * which is bound to this list.
 */
using System.Collections.ObjectModel;
using System.IO;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;

namespace EvraFen.App.ViewModels;

/// <summary>
/// Нетабличный список со вставкой и удалением: <c>avoidAppList</c> и прежние имена в
/// <c>prio.ifeo.cpu</c>. Новое значение уходит в шаблон одной строкой.
/// </summary>
public sealed class EditableListViewModel : ObservableObject
{
    private readonly System.Action _changed;
    private readonly IUserInteraction? _ui;
    /// <summary>Значения — имена исполняемых файлов: лишнее обрезается до имени файла.</summary>
    private readonly bool _executables;
    private string _newItem = string.Empty;

    public ObservableCollection<EditableListItem> Items { get; } = [];

    public EditableListViewModel(System.Action changed, IUserInteraction? ui, bool executables)
    {
        _changed = changed;
        _ui = ui;
        _executables = executables;
        // Enabled only while the trimmed NewItem is non-empty; the NewItem setter calls Refresh so
        // the button follows the typing.
        AddCommand = new RelayCommand(Add, () => NewItem.Trim().Length > 0);
        // Needs both a UI service and executable mode, the same condition as CanBrowse.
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

    // Обзор доступен только для списков исполняемых файлов.
    public bool CanBrowse => _ui is not null && _executables;

    public bool IsEmpty => Items.Count == 0;

    public IReadOnlyList<string> Values => [.. Items.Select(i => i.Value)];

    /// <summary>
    /// Список одной строкой, по значению на строку.
    /// </summary>
    public string Text
    {
        get => string.Join(Environment.NewLine, Values);
        // Splitting on both '\r' and '\n' with RemoveEmptyEntries turns "a\r\nb" into two values,
        // with no empty value between them.
        set => Replace(value.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    /// <summary>
    /// Заменяет список целиком, без повторов; об изменении сообщается один раз, в конце.
    /// </summary>
    public void Replace(IEnumerable<string> values)
    {
        Items.Clear();
        // The first spelling wins: "Game.exe", "game.EXE" keeps only "Game.exe". Unlike Add,
        // values here are not normalized.
        foreach (var value in values.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            Items.Add(Item(value));
        }

        Notify();
    }

    private void Add()
    {
        var value = Normalize(NewItem);
        // The input box is cleared before the checks, so it empties even when the value is
        // rejected as empty or a duplicate.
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
        var path = _ui?.AskOpenPath(UiText.Get("List.BrowseFilter"));
        if (path is null)
        {
            return;
        }

        NewItem = path;
        Add();
    }

    private string Normalize(string raw)
    {
        var value = raw.Trim().Trim('"');
        if (!_executables || value.Length == 0)
        {
            return value;
        }

        // For "\"C:\Games\run\"" the quotes are already trimmed, GetFileName gives "run", and the
        // next line makes it "run.exe"; "Run.EXE" stays as it is.
        value = Path.GetFileName(value);
        return value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? value : value + ".exe";
    }

    private EditableListItem Item(string value)
    {
        // The variable is declared first so the remove lambda can capture it and remove this exact
        // instance.
        EditableListItem? item = null;
        item = new EditableListItem(value, new RelayCommand(() =>
        {
            Items.Remove(item!);
            Notify();
        }));
        return item;
    }

    private void Notify()
    {
        Raise(nameof(Text));
        Raise(nameof(Values));
        Raise(nameof(IsEmpty));
        // The owner's callback runs after the bindings have been told about the change.
        _changed();
    }
}
