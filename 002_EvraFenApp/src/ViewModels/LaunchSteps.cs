/*
 * Holds the data for the game-launch checklist and ceremony. Each step's label and value are fixed
 * in the constructor, and IsDone is its only changing part, written through the base class's Set.
 * The record carries the target game, its paths, the counts of active tweaks and paused tasks, the
 * free memory and the priority label shown with the steps.
 */
using EvraFen.App.Mvvm;

namespace EvraFen.App.ViewModels;

/// <summary>Uma linha do checklist de preparação do modo Jogar.</summary>
public sealed class LaunchStepViewModel : ObservableObject
{
    private bool _isDone;

    public LaunchStepViewModel(string label, string value)
    {
        Label = label;
        Value = value;
    }

    public string Label { get; }

    public string Value { get; }

    /// <summary>Marca quando o estágio termina.</summary>
    public bool IsDone
    {
        get => _isDone;
        set => Set(ref _isDone, value);
    }
}

/// <summary>
/// Os dados da cerimônia do modo Jogar — o alvo, o checklist de preparação e o que o motor desarmou.
/// </summary>
/// <param name="AgentActive">Se o motor vivo está ligado.</param>
public sealed record LaunchSequenceData(
    string GameName,
    string ProcessName,
    string? ImagePath,
    string? IconPath,
    int ActiveTweaks,
    int PausedTasks,
    ulong? FreeMemoryBytes,
    string GamePriorityLabel,
    bool AgentActive);
