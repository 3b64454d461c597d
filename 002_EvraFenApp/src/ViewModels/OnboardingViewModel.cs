/*
 * Backs the onboarding dialog, which types its message out and then reveals two buttons. Both
 * buttons end in Close, which acts once: it clears IsOpen, refreshes ActivateCommand so the
 * command can no longer run, and raises Closed. ActivateCommand closes first and then awaits the
 * supplied callback. The kind sets the pace: first launch types faster but holds the buttons back
 * longer.
 */
using EvraFen.App.Mvvm;

namespace EvraFen.App.ViewModels;

/// <summary>The two onboarding messages. They share the dialog and differ in their texts and
/// their pace.</summary>
public enum OnboardingKind { Modulox, FirstLaunch }

/// <summary>
/// The onboarding dialog: a message typed out in a bubble, a button that acts on it and one that
/// skips it.
/// </summary>
public sealed class OnboardingViewModel : ObservableObject
{
    private readonly Func<System.Threading.Tasks.Task> _activate;
    /// <summary>
    /// The dialog starts open; only Close ever clears this.
    /// </summary>
    private bool _isOpen = true;

    public OnboardingViewModel(OnboardingKind kind, string text, string button, string pcLine,
        Func<System.Threading.Tasks.Task> activate)
    {
        Kind = kind;
        // Line breaks are normalised and the leading and trailing ones dropped.
        Text = text.Replace("\r\n", "\n", StringComparison.Ordinal).Trim('\n');
        Button = button;
        PcLine = pcLine;
        _activate = activate;
        // Runs only while the dialog is open, so a second click after closing is refused.
        ActivateCommand = new AsyncCommand(ActivateAsync, () => IsOpen);
        SkipCommand = new RelayCommand(Close);
    }

    public OnboardingKind Kind { get; }

    /// <summary>
    /// Drives both timings: first launch uses 10 ms per character and 600 ms before the buttons,
    /// welcome uses 18 ms and 400 ms. After 95 ms, TypedLength shows 9 characters on first launch
    /// and 5 on welcome, capped at the text length.
    /// </summary>
    public bool IsFirstLaunch => Kind == OnboardingKind.FirstLaunch;

    /// <summary>The text typed out in the speech bubble.</summary>
    public string Text { get; }

    /// <summary>Time held between typed characters.</summary>
    public TimeSpan CharacterDelay => TimeSpan.FromMilliseconds(IsFirstLaunch ? 10 : 18);

    /// <summary>How long the buttons stay held back.</summary>
    public TimeSpan RevealDelay => TimeSpan.FromMilliseconds(IsFirstLaunch ? 600 : 400);

    /// <summary>How much of <see cref="Text"/> is on screen after <paramref name="elapsed"/>: one
    /// character every <see cref="CharacterDelay"/>, the whole text with animations off.</summary>
    public int TypedLength(TimeSpan elapsed, bool animations)
        => animations ? Math.Clamp((int)(elapsed / CharacterDelay), 0, Text.Length) : Text.Length;

    public string Button { get; }

    public string PcLine { get; }

    public bool IsOpen
    {
        get => _isOpen;
        // The command is refreshed only when the value actually changes.
        private set { if (Set(ref _isOpen, value)) ActivateCommand.Refresh(); }
    }

    /// <summary>Both buttons dismiss the message.</summary>
    public AsyncCommand ActivateCommand { get; }
    public RelayCommand SkipCommand { get; }

    /// <summary>Raised once the dialog has closed, however it was closed.</summary>
    public event Action? Closed;

    private async System.Threading.Tasks.Task ActivateAsync()
    {
        // Closing happens before the callback runs, so Closed has already fired even if the
        // awaited work throws.
        Close();
        await _activate();
    }

    private void Close()
    {
        // This guard raises Closed at most once, even when both buttons are used.
        if (!IsOpen)
            return;

        IsOpen = false;
        Closed?.Invoke();
    }

    /// <summary>The words the launch message speaks, for the given version.</summary>
    public static string LaunchText(string version)
        => Localization.UiText.Format("Onboarding.Launch.Text", version);
}
