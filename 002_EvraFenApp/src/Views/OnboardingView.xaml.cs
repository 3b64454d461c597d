/*
 * Plays the welcome text as typing driven by real elapsed time, then reveals and focuses the
 * action buttons after the model's delay. Start runs on load and again when the DataContext
 * changes while loaded, after Stop tears down both timers. Finish is reached either when the
 * typing catches up or when Enter is pressed during typing. With motion off, the text and actions
 * appear at once. Escape and a backdrop click both run the model's SkipCommand.
 */
using EvraFen.App.ViewModels;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace EvraFen.App.Views;

/// <summary>The welcome overlay: types itself, then offers its actions. Escape skips it.</summary>
public partial class OnboardingView : UserControl
{
    private DispatcherTimer? _typing;
    private DispatcherTimer? _reveal;

    public OnboardingView()
    {
        InitializeComponent();
        // Before load, OnLoaded will call Start, so only a model swapped in while loaded restarts
        // here.
        DataContextChanged += (_, _) => { if (IsLoaded) Start(); };
    }

    private OnboardingViewModel? Model => DataContext as OnboardingViewModel;

    private void OnLoaded(object sender, RoutedEventArgs e) => Start();

    /// <summary>A clock averaged over real elapsed time plays at one pace on a slow frame too.</summary>
    private void Start()
    {
        // Stopping first keeps a restart from leaving a second typing timer ticking.
        Stop();
        Shown.Text = string.Empty;
        // Hidden rather than Collapsed keeps the buttons' space reserved, so the layout does not
        // shift when they appear.
        Actions.Visibility = Visibility.Hidden;

        var model = Model;
        if (model is null)
            return;

        Focus();
        // A new brush is built each time, so it is unfrozen and its opacity can blink; a non-Color
        // resource or a missing one falls back to MediumPurple.
        var caret = new SolidColorBrush(TryFindResource("Color.Brand.Accent") is Color accent ? accent : Colors.MediumPurple);
        Caret.Foreground = caret;
        if (!Motion.Enabled)
        {
            // Without motion, the text is the model's non-looping length at zero elapsed time and
            // the actions show without a fade.
            Shown.Text = model.Text[..model.TypedLength(TimeSpan.Zero, animations: false)];
            ShowActions(animate: false);
            return;
        }

        Motion.Animate(caret, Brush.OpacityProperty,
            new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(530)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() });

        var clock = Stopwatch.StartNew();
        // Render priority with an 8 ms interval ticks about once a frame; the length comes from
        // the stopwatch, not from the count of ticks, so slow ticks skip characters instead of
        // slowing the typing.
        _typing = new(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(8) };
        _typing.Tick += (_, _) =>
        {
            var typed = model.TypedLength(clock.Elapsed, animations: true);
            // The Text is assigned only when the length changed, so idle ticks cause no relayout.
            if (typed != Shown.Text.Length)
                Shown.Text = model.Text[..typed];
            if (typed == model.Text.Length)
                Finish(model);
        };
        _typing.Start();
    }

    private void Finish(OnboardingViewModel model)
    {
        // Nulling the timer also tells OnKey that typing is over, so a later Enter is not handled.
        _typing?.Stop();
        _typing = null;
        Shown.Text = model.Text;
        // Checking both the timer and visibility keeps repeated Finish calls from scheduling a
        // second reveal.
        if (_reveal is null && Actions.Visibility != Visibility.Visible)
        {
            // A beat after the typing: the choice is the point, reading first is a courtesy.
            _reveal = new() { Interval = model.RevealDelay };
            _reveal.Tick += (_, _) => { _reveal?.Stop(); ShowActions(animate: true); };
            _reveal.Start();
        }
    }

    private void ShowActions(bool animate)
    {
        Actions.Visibility = Visibility.Visible;
        if (animate)
            Motion.FadeIn(Actions, TimeSpan.FromMilliseconds(300));
        // Focus moves to the primary action so Enter activates it once the actions are shown.
        Primary.Focus();
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        var model = Model;
        if (model is null)
            return;

        if (e.Key == Key.Escape)
        {
            model.SkipCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && _typing is not null)
        {
            // Enter during typing completes the text at once and schedules the reveal instead of
            // passing the key on.
            Finish(model);
            e.Handled = true;
        }
    }

    private void OnBackdropClick(object sender, MouseButtonEventArgs e)
    {
        Model?.SkipCommand.Execute(null);
        e.Handled = true;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => Stop();

    /// <summary>
    /// Both timers are stopped on unload and before a restart; a stopped DispatcherTimer no longer
    /// ticks.
    /// </summary>
    private void Stop()
    {
        _typing?.Stop();
        _typing = null;
        _reveal?.Stop();
        _reveal = null;
    }
}
