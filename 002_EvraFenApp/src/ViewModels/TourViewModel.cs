/*
 * Defines the records the guided-restore and walkthrough views bind to, plus the walkthrough's
 * step logic. TourViewModel holds a fixed step list and a current index. Next, Back and Skip move
 * that index or close the tour, and every index change re-raises the properties derived from it.
 * Entering a step that names a page passes that page to the navigate callback; a step with no page
 * leaves whatever page is already showing. Closing happens once: it flips IsOpen, which disables
 * both step commands, and then raises Closed.
 */
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;

namespace EvraFen.App.ViewModels;

/// <summary>
/// A clickable source link the guided restore page renders beside its steps.
/// </summary>
/// <param name="Text">The visible label, already localized by the caller.</param>
/// <param name="Uri">The literal URI.</param>
/// <param name="Open">The command that opens the URI.</param>
public sealed record SourceLink(string Text, string Uri, System.Windows.Input.ICommand Open);

/// <summary>
/// One guided-restore step: its text, its URI and the command that opens it.
/// </summary>
public sealed record GuidedStepViewModel(string Steps, string Uri, System.Windows.Input.ICommand Open);

/// <summary>
/// One step of the first-run walkthrough: where the user is being sent and
/// what they are about to be shown.
/// </summary>
/// <param name="Target">
/// The element to spotlight, by its name in the window. Null for the
/// welcome card, which is about the window rather than one control.
/// </param>
/// <param name="Page">
/// The page to show while the step is on screen. Null when the step is
/// about a control that is always on the current page.
/// </param>
public sealed record TourStep(string? Target, string Title, string Text, string? Page = null);

/// <summary>
/// The first-run tour: a sequence of steps the user can walk forward and
/// back through, or skip.
/// </summary>
public sealed class TourViewModel : ObservableObject
{
    /// <summary>
    /// Receives the page key of each step that names one.
    /// </summary>
    private readonly System.Action<string?> _navigate;
    private int _index;
    /// <summary>
    /// Starts true, so a new tour is on screen at once.
    /// </summary>
    private bool _isOpen = true;

    public TourViewModel(IReadOnlyList<TourStep> steps, System.Action<string?> navigate)
    {
        // Current reads Steps[Index], so an empty list would fail on the first read.
        if (steps.Count == 0) throw new System.ArgumentException("A tour needs a step.", nameof(steps));
        Steps = steps;
        _navigate = navigate;

        NextCommand = new RelayCommand(Next, () => IsOpen);
        BackCommand = new RelayCommand(Back, () => IsOpen && !IsFirst);
        SkipCommand = new RelayCommand(Close);

        // Shows the first step's page straight away, since no Index change has run Enter yet.
        Enter();
    }

    /// <summary>Raised when the tour is closed, so the window can put the overlay away.</summary>
    public event System.Action? Closed;

    public IReadOnlyList<TourStep> Steps { get; }

    public int Index
    {
        get => _index;
        private set
        {
            // When Set returns false, nothing is re-raised. Every property below derives from the
            // index, and of the commands only Back's can-execute depends on it.
            if (!Set(ref _index, value)) return;
            Raise(nameof(Current));
            Raise(nameof(IsFirst));
            Raise(nameof(IsLast));
            Raise(nameof(ProgressText));
            Raise(nameof(NextText));
            Raise(nameof(Segments));
            BackCommand.Refresh();
        }
    }

    public TourStep Current => Steps[Index];

    public bool IsFirst => Index == 0;

    public bool IsLast => Index == Steps.Count - 1;

    /// <summary>
    /// The displayed position counts from one: Index 2 of nine steps formats with 3 and 9.
    /// </summary>
    public string ProgressText => UiText.Format("Tour.Progress", Index + 1, Steps.Count);

    /// <summary>
    /// One flag per step, true once reached, so the progress bar shows
    /// the path already walked rather than just a percentage.
    /// </summary>
    public IReadOnlyList<bool> Segments
    {
        get
        {
            var visited = new System.Collections.Generic.List<bool>();
            // With nine steps at Index 2, this yields three trues followed by six falses.
            visited.AddRange(Steps.Select((_, i) => i <= Index));
            return new System.Collections.ObjectModel.ReadOnlyCollection<bool>(visited);
        }
    }

    /// <summary>
    /// IsLast is tested first, so a one-step tour shows Finish rather than Start.
    /// </summary>
    public string NextText => UiText.Get(IsLast ? "Tour.Finish" : IsFirst ? "Tour.Start" : "Tour.Next");

    /// <summary>
    /// Whether the tour is still on screen. The View hides itself on this,
    /// so "closed" has exactly one meaning wherever it is read from.
    /// </summary>
    public bool IsOpen
    {
        get => _isOpen;
        private set
        {
            if (!Set(ref _isOpen, value)) return;
            // Both can-execute checks read IsOpen, so closing disables Next and Back.
            NextCommand.Refresh();
            BackCommand.Refresh();
        }
    }

    public RelayCommand NextCommand { get; }

    public RelayCommand BackCommand { get; }

    public RelayCommand SkipCommand { get; }

    /// <summary>Advance, or finish when this is the last step.</summary>
    private void Next()
    {
        // On the last step, Next finishes the tour instead of moving past the end.
        if (IsLast) { Close(); return; }
        Index++;
        Enter();
    }

    private void Back()
    {
        // Guarded again here, apart from the command's can-execute, so a direct call on the first
        // step does nothing.
        if (!IsFirst) { Index--; Enter(); }
    }

    /// <summary>Navigate only when the step is about a page.</summary>
    private void Enter()
    {
        if (Current.Page is { } page) _navigate(page);
    }

    private void Close()
    {
        // Skip and a final Next both end here. The guard makes Closed fire only once, and Index is
        // left where it was.
        if (!IsOpen) return;
        IsOpen = false;
        Closed?.Invoke();
    }

    /// <summary>
    /// The default walkthrough: welcome, menu, optimisation group, score,
    /// next steps, the optimise and restore buttons, search, and help.
    /// </summary>
    public static IReadOnlyList<TourStep> MainSteps() =>
    [
        new(null, UiText.Get("Tour.Welcome.Title"), UiText.Get("Tour.Welcome.Text"), "dashboard"),
        new("menu", UiText.Get("Tour.Menu.Title"), UiText.Get("Tour.Menu.Text")),
        new("group-optimize", UiText.Get("Tour.Optimize.Title"), UiText.Get("Tour.Optimize.Text")),
        new("kpis", UiText.Get("Tour.Score.Title"), UiText.Get("Tour.Score.Text"), "dashboard"),
        new("nextsteps", UiText.Get("Tour.NextSteps.Title"), UiText.Get("Tour.NextSteps.Text"), "dashboard"),
        new("optimize", UiText.Get("Tour.OptimizeButton.Title"), UiText.Get("Tour.OptimizeButton.Text"), "dashboard"),
        new("restore", UiText.Get("Tour.Restore.Title"), UiText.Get("Tour.Restore.Text")),
        new("search", UiText.Get("Tour.Search.Title"), UiText.Get("Tour.Search.Text")),
        new("help", UiText.Get("Tour.Done.Title"), UiText.Get("Tour.Done.Text")),
    ];
}
