/*
 * The pending game choices shared by the library and the session page: which executables get a
 * raised CPU priority, at which level, and which join the game session (MODULOX). Reset takes
 * them from the machine as applied; each edit raises Changed with the list it touched, so both
 * pages follow one another. Executable names compare without case.
 */
using EvraFen.Core.Engine;

namespace EvraFen.App.ViewModels;

/// <summary>Which of the two game lists a change touched.</summary>
public enum SelectionKind
{
    Priority,
    Modulox,
}

/// <summary>The pending priority and session choices for games.</summary>
public sealed class GameSelections
{
    private readonly List<string> _priority = [];
    private readonly List<string> _modulox = [];

    /// <summary>Raised after an edit, with the list it touched.</summary>
    public event Action<SelectionKind>? Changed;

    /// <summary>Executables with a raised priority.</summary>
    public IReadOnlyList<string> Priority => _priority;

    /// <summary>Executables in the game session.</summary>
    public IReadOnlyList<string> Modulox => _modulox;

    /// <summary>The priority level given to <see cref="Priority"/>.</summary>
    public string PriorityLevel { get; private set; } = GamePriority.High;

    /// <summary>Takes both lists and the level from the machine as applied.</summary>
    public void Reset(IEnumerable<string> session, GamePriority priority)
    {
        Fill(_modulox, session);
        Fill(_priority, priority.Executables);
        PriorityLevel = priority.Priority;
        Changed?.Invoke(SelectionKind.Priority);
        Changed?.Invoke(SelectionKind.Modulox);
    }

    public bool HasPriority(string executable) => Contains(_priority, executable);

    /// <summary>The first of <paramref name="executables"/> in the list, if any.</summary>
    public string? FirstIn(SelectionKind kind, IEnumerable<string> executables) =>
        executables.FirstOrDefault(e => Contains(List(kind), e));

    public void SetPriority(string executable, bool on) => Set(SelectionKind.Priority, executable, on);

    public void SetModulox(string executable, bool on) => Set(SelectionKind.Modulox, executable, on);

    public void SetLevel(string level)
    {
        if (string.Equals(PriorityLevel, level, StringComparison.Ordinal))
            return;
        PriorityLevel = level;
        Changed?.Invoke(SelectionKind.Priority);
    }

    /// <summary>Takes every one of <paramref name="executables"/> out of the list.</summary>
    public void Remove(SelectionKind kind, IEnumerable<string> executables)
    {
        var list = List(kind);
        if (list.RemoveAll(e => executables.Contains(e, StringComparer.OrdinalIgnoreCase)) > 0)
            Changed?.Invoke(kind);
    }

    /// <summary>Puts <paramref name="to"/> in the place of <paramref name="from"/> in both lists.</summary>
    public void Move(string from, string to)
    {
        foreach (var kind in new[] { SelectionKind.Priority, SelectionKind.Modulox })
        {
            var list = List(kind);
            var index = list.FindIndex(e => string.Equals(e, from, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                continue;
            list.RemoveAt(index);
            if (!Contains(list, to))
                list.Insert(index, to);
            Changed?.Invoke(kind);
        }
    }

    /// <summary>Replaces the session list as a whole.</summary>
    public void ReplaceModulox(IEnumerable<string> executables)
    {
        Fill(_modulox, executables);
        Changed?.Invoke(SelectionKind.Modulox);
    }

    private void Set(SelectionKind kind, string executable, bool on)
    {
        var list = List(kind);
        if (on == Contains(list, executable))
            return;
        if (on)
            list.Add(executable);
        else
            list.RemoveAll(e => string.Equals(e, executable, StringComparison.OrdinalIgnoreCase));
        Changed?.Invoke(kind);
    }

    private List<string> List(SelectionKind kind) => kind == SelectionKind.Priority ? _priority : _modulox;

    private static bool Contains(IEnumerable<string> list, string executable) =>
        list.Contains(executable, StringComparer.OrdinalIgnoreCase);

    private static void Fill(List<string> list, IEnumerable<string> values)
    {
        list.Clear();
        foreach (var value in values)
            if (!Contains(list, value))
                list.Add(value);
    }
}
