using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Threading;
using EvraFen.App.Localization;
using EvraFen.App.Theme;
using EvraFen.App.ViewModels;

namespace EvraFen.App.Views;

public partial class DialogWindow : Window
{
    private readonly DispatcherTimer? _timer;
    private TimeSpan _remaining;

    /// <param name="countdown">Null for a dialog that waits indefinitely
    /// (destructive confirmations); a value counts down, shows the seconds,
    /// and resolves as a decline when it runs out.</param>
    public DialogWindow(
        string title,
        string message,
        IReadOnlyList<string> details,
        string confirmLabel,
        string? cancelLabel,
        Tone tone,
        bool destructive,
        TimeSpan? countdown = null)
    {
        InitializeComponent();

        Title = title;
        Heading.Text = title.ToUpperInvariant();
        Message.Text = message;
        ConfirmButton.Content = confirmLabel;
        AutomationProperties.SetName(this, title);

        // The tone dot uses the same mapping as the rest of the UI, so a
        // confirmation about a Protected app is coloured like that app.
        var converter = new ToneToBrushConverter();
        Dot.Fill = (Brush)converter.Convert(
            tone, typeof(Brush), null, System.Globalization.CultureInfo.CurrentCulture)!;

        if (destructive)
        {
            ConfirmButton.Style = (Style)FindResource("Button.Destructive");
        }

        if (cancelLabel is null)
        {
            // Informational: one control, and Esc just closes.
            CancelButton.Visibility = Visibility.Collapsed;
            // With Cancel hidden, Esc activates Confirm, the only visible button.
            ConfirmButton.IsCancel = true;
        }
        else
        {
            CancelButton.Content = cancelLabel; // Esc → DialogResult false
        }

        // An empty list leaves the details area collapsed.
        if (details.Count > 0)
        {
            Details.ItemsSource = details;
            DetailsScroll.Visibility = Visibility.Visible;
        }

        if (countdown is { } window)
        {
            _remaining = window;
            Countdown.Visibility = Visibility.Visible;
            UpdateCountdown();
            // Ticks on this window's dispatcher, so OnTick may touch controls directly.
            _timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, OnTick, Dispatcher);
            // Stopping on close keeps later ticks from setting DialogResult on a closed window.
            Closed += (_, _) => _timer.Stop(); // reason-to-stop: window closed
        }

        // Focus starts on Cancel when one exists, so a key press on the focused button declines.
        Loaded += (_, _) => (cancelLabel is null ? ConfirmButton : CancelButton).Focus();
    }

    private void OnTick(object? sender, EventArgs e)
    {
        _remaining -= TimeSpan.FromSeconds(1);
        // Fractional countdowns are covered: 2.5 s goes to 1.5, 0.5, then -0.5 and declines on the
        // third tick.
        if (_remaining <= TimeSpan.Zero)
        {
            _timer?.Stop();
            DialogResult = false; // silence declines, by design
            return;
        }
        UpdateCountdown();
    }

    /// <summary>
    /// Rounds up, so 0.5 s shows 1 and the display never reads 0 while open.
    /// </summary>
    private void UpdateCountdown()
        => Countdown.Text = UiText.Format("Dialog.Countdown", (int)Math.Ceiling(_remaining.TotalSeconds));

    private void OnConfirm(object sender, RoutedEventArgs e) => DialogResult = true;

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
