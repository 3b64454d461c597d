using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using EvraFen.App.Localization;
using EvraFen.App.ViewModels;

namespace EvraFen.App.Views;

/// <summary>
/// Live terminal showcase: a frame timer types the command and each line,
/// decodes hex values from scrambled digits, and glow and progress are
/// animated from code behind.
/// </summary>
public partial class KeygenView
{
    private const string HexDigits = "0123456789ABCDEF";
    private const int StepWidth = 12;
    private const int DetailWidth = 30;

    /// <summary>A value longer than this goes onto its own line below the label.</summary>
    private const int InlineValue = 24;

    /// <summary>Frames a hex value decodes over: 14 * 16 ms, about a quarter of a second.</summary>
    private const int DecodeTicks = 14;

    /// <summary>From the fourth key on, every line arrives at once.</summary>
    private const int TurboAfterKeys = 3;

    private readonly DispatcherTimer _timer;
    private readonly DispatcherTimer _cursorTimer;
    private readonly Random _random = new();
    private readonly Run _cursor = new("█");
    private KeygenViewModel? _model;
    private TerminalRun? _run;
    private Stopwatch _clock = new();
    private string _label = string.Empty;
    private int _line;
    private int _phase;
    private int _chars;
    private int _ticks;
    private int _revealed;
    private int _keyLine;
    private TextBlock? _current;
    private Run _stepRun = null!;
    private Run _detailRun = null!;
    private Run _valueRun = null!;

    public KeygenView()
    {
        InitializeComponent();
        // Render priority at 16 ms gives roughly one step per frame, about 60 a second. All typing
        // speeds below are counted in these ticks.
        _timer = new DispatcherTimer(DispatcherPriority.Render, Dispatcher)
        { Interval = TimeSpan.FromMilliseconds(16) };
        _timer.Tick += (_, _) => Tick();
        _cursorTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        { Interval = TimeSpan.FromMilliseconds(530) };
        // Blinks by swapping between transparent and cyan rather than removing the cursor, so the
        // line's text never shifts.
        _cursorTimer.Tick += (_, _) =>
        { _cursor.Foreground = ReferenceEquals(_cursor.Foreground, Brushes.Transparent) ? Brush("Brush.Brand.Cyan") : Brushes.Transparent; };
        // Attach also runs on Loaded. Attach ignores the model it already holds, so the RunStarted
        // handler is only added once.
        DataContextChanged += (_, _) => Attach(DataContext as KeygenViewModel);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Attach(DataContext as KeygenViewModel);
        // A run in progress or a finished transcript stays on screen when the view is loaded
        // again. Only an empty terminal gets the idle text.
        if (_run is null && TerminalLines.Children.Count == 0)
            ShowIdle();
    }

    /// <summary>
    /// Leaving the view skips to the finished result, revealing every remaining key.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e) => Skip();

    private void Attach(KeygenViewModel? model)
    {
        if (ReferenceEquals(model, _model))
            return;
        // Unsubscribe from the old model so it can no longer start runs in this view.
        if (_model is not null)
            _model.RunStarted -= Start;
        _model = model;
        if (model is not null)
            model.RunStarted += Start;
    }

    private void OnSkip(object sender, MouseButtonEventArgs e) => Skip();

    /// <summary>The terminal before anything happens: a waiting card feels dead.</summary>
    private void ShowIdle()
    {
        TerminalLines.Children.Clear();
        string[] keys = ["Keygen.Idle1", "Keygen.Idle2", "Keygen.Idle3"];
        foreach (var key in keys)
        {
            var line = NewLine();
            var text = new Run(UiText.Get(key))
            {
                Foreground = Brush(key == "Keygen.Idle1" ? "Brush.Brand.Accent" : "Brush.Text.Muted"),
            };
            line.Inlines.Add(text);
        }
        SetStatus("Keygen.StatusIdle", "Brush.Text.Faint");
    }

    private void Start(TerminalRun run)
    {
        // Skipping first reveals the old run's keys and calls Finish before its terminal is
        // cleared.
        if (_run is not null)
            Skip();
        _timer.Stop();
        TerminalLines.Children.Clear();
        _run = run;
        // -1 means the command line is being typed. Tick and Skip both branch on it.
        _line = -1;
        _phase = 0;
        _chars = 0;
        _ticks = 0;
        _revealed = 0;
        // Starts at -1 so the first header line makes it 0.
        _keyLine = -1;
        _clock = Stopwatch.StartNew();

        _current = NewLine();
        _current.Inlines.Add(new Run(_model?.Prompt ?? "galroza") { Foreground = Brush("Brush.Brand.Accent") });
        _current.Inlines.Add(new Run(" $ ") { Foreground = Brush("Brush.Text.Muted") });
        _valueRun = new Run { Foreground = Brush("Brush.Text.Primary") };
        _current.Inlines.Add(_valueRun);
        _current.Inlines.Add(_cursor);

        SetStatus("Keygen.StatusRunning", "Brush.Brand.Accent");
        // The progress bar shrinks back to empty over 150 ms.
        Motion.ForceAnimate(RunProgress, ScaleTransform.ScaleXProperty,
            new DoubleAnimation(0, TimeSpan.FromMilliseconds(150)));
        Sweep(true);
        Flash(0.85);
        Particles.Burst(90);
        _timer.Start();
        _cursorTimer.Start();
    }

    private void Tick()
    {
        if (_run is null)
        { _timer.Stop(); return; }

        if (_line < 0)
        {
            // The command types 2 characters per tick. Once it is complete it holds for 8 more
            // ticks (about 128 ms) before the first line.
            _chars = Math.Min(_run.Command.Length, _chars + 2);
            _valueRun.Text = _run.Command[.._chars];
            if (_chars == _run.Command.Length && ++_ticks >= 8)
                NextLine();
            return;
        }

        var line = _run.Lines[_line];
        // _keyLine counts headers from 0, so turbo starts with the fourth header (_keyLine 3).
        var turbo = _keyLine >= TurboAfterKeys;
        switch (_phase)
        {
            case 0:
                // Labels type 6 characters per tick. In turbo the whole label appears in one tick.
                _chars = Math.Min(_label.Length, _chars + (turbo ? _label.Length : 6));
                ShowLabel(line, _chars);
                if (_chars == _label.Length) { _phase = 1; _chars = 0; _ticks = 0; }
                break;

            case 1:
                var value = ValueText(line);
                if (line.IsHex && !turbo)
                {
                    // Scrambled first, settling from the left onto the real digits.
                    _ticks++;
                    // With a 16-digit value at tick 7: 16 * 7 / 14 = 8 real digits followed by 8
                    // random ones. The last tick writes the real value.
                    var settled = value.Length * _ticks / DecodeTicks;
                    _valueRun.Text = value[..Math.Min(settled, value.Length)]
                        + Scramble(value.Length - Math.Min(settled, value.Length));
                    if (_ticks >= DecodeTicks) { _valueRun.Text = value; _phase = 2; _ticks = 0; }
                }
                else
                {
                    // Plain values type 4 characters per tick. Turbo writes the whole value at
                    // once.
                    _chars = Math.Min(value.Length, _chars + (turbo ? value.Length : 4));
                    _valueRun.Text = value[.._chars];
                    if (_chars == value.Length) { _phase = 2; _ticks = 0; }
                }
                break;

            default:
                // Hold the finished line for a moment; in turbo for a single tick.
                if (++_ticks >= (turbo ? 1 : Pause(line)))
                { LineDone(line); NextLine(); }
                break;
        }
    }

    private void NextLine()
    {
        // There is one cursor Run, and an inline can belong to only one collection. It must leave
        // the previous line before Render adds it to the next.
        _current?.Inlines.Remove(_cursor);
        _line++;
        _phase = 0;
        _chars = 0;
        _ticks = 0;
        if (_run is null || _line >= _run.Lines.Count)
        { Complete(); return; }
        var line = _run.Lines[_line];
        if (line.Tone == TerminalTone.Header)
        {
            _keyLine++;
            // Headers 0 to 3 flash and burst. Later ones do not.
            if (_keyLine < TurboAfterKeys || _keyLine == TurboAfterKeys)
            { Flash(0.7); Particles.Burst(25); }
        }
        // Render resets _label and the three runs that Tick types into, so it must come before the
        // next Tick.
        _current = Render(line, complete: false);
        TerminalScroll.ScrollToEnd();
    }

    /// <summary>
    /// Adds one line; with <paramref name="complete"/> = true it is shown at once,
    /// otherwise it waits behind the cursor to be typed. Every line is timestamped
    /// the way a real shell log is.
    /// </summary>
    private TextBlock Render(TerminalLine line, bool complete)
    {
        var block = NewLine();
        // Wraps every 100 seconds. For example, 123.4567 s shows as "23.457".
        var stamp = (_clock.Elapsed.TotalSeconds % 100).ToString("00.000", CultureInfo.InvariantCulture);
        block.Inlines.Add(new Run("[" + stamp + "] ") { Foreground = Brush("Brush.Text.Faint") });
        _label = Label(line);
        _stepRun = new Run { Foreground = StepBrush(line.Tone), FontWeight = line.Tone == TerminalTone.Header ? FontWeights.SemiBold : FontWeights.Normal };
        _detailRun = new Run { Foreground = Brush(line.Tone == TerminalTone.Header ? "Brush.Brand.Accent" : "Brush.Text.Muted") };
        block.Inlines.Add(_stepRun);
        block.Inlines.Add(_detailRun);
        var value = ValueText(line);
        if (value.Length > InlineValue && line.Tone != TerminalTone.Header)
        {
            // Too long to follow the label: put it on its own line.
            block.Inlines.Add(new LineBreak());
            // Indents the wrapped value by StepWidth - 2 = 10 spaces.
            block.Inlines.Add(new Run(new string(' ', StepWidth - 2)));
        }
        _valueRun = new Run { Foreground = ValueBrush(line) };
        block.Inlines.Add(_valueRun);
        if (complete)
        { ShowLabel(line, _label.Length); _valueRun.Text = value; }
        else
            block.Inlines.Add(_cursor);
        return block;
    }

    /// <summary>Shows the label typed up to <paramref name="chars"/> characters, split into step and detail.</summary>
    private void ShowLabel(TerminalLine line, int chars)
    {
        var step = StepText(line);
        _stepRun.Text = _label[..Math.Min(chars, step.Length)];
        // The label is one string. Characters up to the step's length go to the step run, and the
        // rest go to the detail run.
        _detailRun.Text = chars <= step.Length ? string.Empty : _label[step.Length..chars];
    }

    /// <summary>A finished line that carries a key: reveal it and advance the progress bar.</summary>
    private void LineDone(TerminalLine line)
    {
        if (line.KeyIndex < 0 || _run is null)
            return;
        _model?.Reveal(line.KeyIndex);
        _revealed++;
        // Max(1, ...) avoids dividing by zero when Steps is 0. For example, 3 revealed of 8 steps
        // moves the bar to 0.375.
        var share = Math.Clamp(_revealed / (double)Math.Max(1, _run.Steps), 0, 1);
        Motion.ForceAnimate(RunProgress, ScaleTransform.ScaleXProperty,
            new DoubleAnimation(share, TimeSpan.FromMilliseconds(260)) { EasingFunction = Motion.EaseOut });
        // Only the first three keys burst particles, which keeps the turbo stretch quiet.
        if (_keyLine < TurboAfterKeys)
            Particles.Burst(30);
    }

    private void Complete()
    {
        _timer.Stop();
        _cursorTimer.Stop();
        _current?.Inlines.Remove(_cursor);
        var run = _run;
        // _run is cleared before anything else, so a second call returns early and adds no second
        // done line.
        _run = null;
        if (run is null)
            return;                                       // already completed
        var done = NewLine();
        done.Margin = new Thickness(0, 8, 0, 0);
        done.Inlines.Add(new Run("✓ " + run.Done)
        { Foreground = Brush("Brush.State.Success"), FontWeight = FontWeights.SemiBold });
        TerminalScroll.ScrollToEnd();
        Motion.ForceAnimate(RunProgress, ScaleTransform.ScaleXProperty,
            new DoubleAnimation(1, TimeSpan.FromMilliseconds(260)));
        SetStatus("Keygen.StatusDone", "Brush.State.Success");
        Sweep(false);
        Flash(1.0);
        Particles.Burst(120);
        _model?.Finish();
    }

    /// <summary>
    /// Tap or view change: whatever is still to be decoded arrives
    /// instantly, so nobody ever waits for a finished page.
    /// </summary>
    private void Skip()
    {
        var run = _run;
        if (run is null)
            return;
        // Stop the frame timer first so Tick cannot advance the run while the rest is filled in.
        _timer.Stop();
        // The current line must be finished before the loop. Each Render below replaces _label and
        // the runs this line is written into.
        if (_line < 0)
            _valueRun.Text = run.Command;
        else if (_line < run.Lines.Count)
        { ShowLabel(run.Lines[_line], _label.Length); _valueRun.Text = ValueText(run.Lines[_line]); LineDone(run.Lines[_line]); }
        _current?.Inlines.Remove(_cursor);
        // With _line at -1 (still typing the command), this starts from the first line.
        for (var i = Math.Max(0, _line + 1); i < run.Lines.Count; i++)
        {
            Render(run.Lines[i], complete: true);
            // Skipped keys are revealed without a progress step each. Complete moves the bar
            // straight to full.
            if (run.Lines[i].KeyIndex >= 0)
            {
                _model?.Reveal(run.Lines[i].KeyIndex);
                _revealed++;
            }
        }
        // Marks every line as shown before completing.
        _line = run.Lines.Count;
        Complete();
    }

    /// <summary>A card sliding up and blooming as it becomes visible.</summary>
    private void OnCardVisible(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Runs every time a card becomes visible again, so the animation replays.
        if (e.NewValue is not true || sender is not Border border)
            return;
        var slide = new TranslateTransform();
        border.RenderTransform = slide;
        var bloom = new DropShadowEffect
        {
            ShadowDepth = 0, BlurRadius = 16,
            Color = (Color)FindResource("Color.Brand.Accent"), Opacity = 0.25
        };
        border.Effect = bloom;
        Motion.ForceAnimate(border, OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(320)));
        Motion.ForceAnimate(slide, TranslateTransform.YProperty,
            new DoubleAnimation(16, 0, TimeSpan.FromMilliseconds(420)) { EasingFunction = Motion.EaseOut });
        // Bloom peaks at 0.95 after 180 ms, then settles to 0.25, the opacity it was created with.
        var pulse = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(900) };
        pulse.KeyFrames.Add(new LinearDoubleKeyFrame(0.95, KeyTime.FromPercent(0.2)));
        pulse.KeyFrames.Add(new LinearDoubleKeyFrame(0.25, KeyTime.FromPercent(1)));
        Motion.ForceAnimate(bloom, DropShadowEffect.OpacityProperty, pulse);
    }

    /// <summary>One bright bloom over the terminal: the key settling into place.</summary>
    private void Flash(double peak)
    {
        // The glow reaches its peak within the first 105 ms, then falls back over the rest of 700
        // ms to 0.18, the resting opacity set in XAML.
        var envelope = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(700) };
        envelope.KeyFrames.Add(new LinearDoubleKeyFrame(peak, KeyTime.FromPercent(0.15)));
        envelope.KeyFrames.Add(new LinearDoubleKeyFrame(0.18, KeyTime.FromPercent(1)));
        Motion.ForceAnimate(TerminalGlow, DropShadowEffect.OpacityProperty, envelope);
    }

    /// <summary>The scanning beam that walks down the terminal while a key is generated.</summary>
    private void Sweep(bool on)
    {
        if (!on)
        { Motion.ForceAnimate(ScanBeam, OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(300))); return; }
        // Before layout ActualHeight is 0, so the beam travels at least 120 pixels.
        var travel = Math.Max(120, TerminalScroll.ActualHeight);
        Motion.ForceAnimate(ScanBeam, OpacityProperty, new DoubleAnimation(0.85, TimeSpan.FromMilliseconds(200)));
        Motion.ForceAnimate(ScanOffset, TranslateTransform.YProperty,
            new DoubleAnimation(0, travel, TimeSpan.FromMilliseconds(1400))
            { RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
    }

    private void SetStatus(string key, string brush)
    {
        StatusText.Text = UiText.Get(key);
        StatusDot.Fill = Brush(brush);
        // The idle state keeps the neutral border. Other states colour the border to match the
        // dot.
        StatusChip.BorderBrush = key == "Keygen.StatusIdle" ? Brush("Brush.Line.Border") : Brush(brush);
    }

    private TextBlock NewLine()
    {
        var block = new TextBlock
        {
            FontFamily = (FontFamily)FindResource("Font.Mono"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 1, 0, 1),
        };
        TerminalLines.Children.Add(block);
        return block;
    }

    private string Scramble(int length)
    {
        var chars = new char[length];
        for (var i = 0; i < length; i++)
            chars[i] = HexDigits[_random.Next(HexDigits.Length)];
        return new string(chars);
    }

    private static string StepText(TerminalLine line)
        => line.Tone == TerminalTone.Header ? "━━ " + line.Step + " ━━ " : Pad(line.Step, StepWidth);

    private static string Label(TerminalLine line)
        => line.Tone == TerminalTone.Header
            ? StepText(line) + line.Detail + " ━━ "
            : StepText(line) + Pad(line.Detail, DetailWidth);

    private static string ValueText(TerminalLine line)
        => line.Tone == TerminalTone.Header ? "#" + line.Value : line.Value;

    private static string Pad(string text, int width)
        => text.Length < width ? text.PadRight(width) : text[..(width - 1)] + " ";

    /// <summary>A single line's normal hold: short pauses, a breath before each new page.</summary>
    private static int Pause(TerminalLine line) => line.Tone switch
    {
        TerminalTone.Header => 10,
        TerminalTone.Ok or TerminalTone.Error => DecodeTicks,
        _ => 3,
    };

    private Brush StepBrush(TerminalTone tone) => tone switch
    {
        TerminalTone.Header => Brush("Brush.Text.Bright"),
        TerminalTone.Ok => Brush("Brush.State.Success"),
        TerminalTone.Error => Brush("Brush.State.Error"),
        _ => Brush("Brush.Brand.Accent"),
    };

    private Brush ValueBrush(TerminalLine line) => line.Tone switch
    {
        TerminalTone.Ok => Brush("Brush.State.Success"),
        TerminalTone.Error => Brush("Brush.State.Error"),
        TerminalTone.Header => Brush("Brush.Text.Secondary"),
        _ => line.IsHex ? Brush("Brush.Brand.Cyan") : Brush("Brush.Text.Primary"),
    };

    private Brush Brush(string key) => (Brush)FindResource(key);
}
