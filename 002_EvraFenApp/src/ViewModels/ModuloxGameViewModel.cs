using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;

namespace EvraFen.App.ViewModels;

/// <summary>One row of the library page's Modulox list: a game and its priority tick.</summary>
public sealed class ModuloxGameViewModel : ObservableObject
{
    private readonly GameSelections _selections;

    public ModuloxGameViewModel(string executable, string? name, GameSelections selections)
    {
        Executable = executable;
        Name = name ?? executable;
        _selections = selections;
    }

    public string Executable { get; }

    public string Name { get; }

    /// <summary>Whether this game is marked as a priority.</summary>
    public bool IsPriority
    {
        // Nothing is stored on the row. The setter raises no change, so Sync must refresh the
        // bindings.
        get => _selections.HasPriority(Executable);
        set => _selections.SetPriority(Executable, value);
    }

    /// <summary>The priority level in words, shown on the tick's chip.</summary>
    public string PriorityChip => UiText.Format("Library.PriorityChip", UiText.Get(IsPriority ? $"Library.Level.{_selections.PriorityLevel}" : "Library.Level.Normal"));

    /// <summary>Brings this row in step after the priorities changed.</summary>
    public void Sync()
    {
        Raise(nameof(IsPriority));
        Raise(nameof(PriorityChip));
    }
}
