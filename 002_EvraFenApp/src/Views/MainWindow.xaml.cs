/*
 * Runs the main window's behaviour on top of its markup: the boot intro, the ambient background
 * loop, click ripples, keyboard routing, the command palette, toasts and the celebration. Loaded
 * starts the intro, and a 150 ms poll ends it once the minimum time has passed and the view
 * model's splash is gone; the intro then fades and collapses. The view model arrives through
 * DataContext, and its Celebrate and FirstLoaded events and MotionOn changes drive the
 * celebration, the first-launch offer and the motion setting. The ambient loop's state lives in
 * one flag, so the focus, window-state and motion handlers start or stop it only when the wanted
 * state changes. Keys pass through the tour first, then the window shortcuts, then normal
 * handling.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using EvraFen.App.Controls;
using EvraFen.App.Localization;
using EvraFen.App.ViewModels;

namespace EvraFen.App.Views;

public partial class MainWindow : Window
{
  /// <summary>
  /// Sets how long the banner's fade sequence lasts; when it completes, the banner collapses and
  /// the confetti is cleared.
  /// </summary>
  private static readonly TimeSpan CelebrationLength = TimeSpan.FromSeconds(3.2);

  // The intro holds at least this long — long enough to see it is the app booting — and
  // after that only until the splash is gone.
  private static readonly TimeSpan IntroMinimum = TimeSpan.FromSeconds(2.8);

  /// <summary>
  /// The attached view model. Attach swaps it and moves the event subscriptions with it.
  /// </summary>
  private MainViewModel? _main;
  /// <summary>
  /// Looked up from the window resources on first use and kept afterwards.
  /// </summary>
  private Storyboard? _ambient;
  /// <summary>
  /// Records whether the loop was last started, so UpdateAmbient acts only on changes.
  /// </summary>
  private bool _ambientRunning;

  public MainWindow()
  {
    InitializeComponent();

    // WindowStyle=None removes the desktop's own frame. While maximized the border is
    // moved in by the system's resize border, so the whole window stays on screen.
    StateChanged += (_, _) => OnStateChanged();
    // Runs again whenever the DataContext is replaced. A value that is not a MainViewModel
    // detaches the window.
    DataContextChanged += (_, _) => Attach(DataContext as MainViewModel);
    // Loaded can fire more than once; the _introDone guard in StartIntro keeps the intro to a
    // single run.
    Loaded += (_, _) => StartIntro();

    // The drift stops the instant the window loses focus or is minimized, so it costs
    // nothing in the background.
    Activated += (_, _) => UpdateAmbient();
    Deactivated += (_, _) => UpdateAmbient();
    StateChanged += (_, _) => UpdateAmbient();
  }

  // Every click gets feedback: a ripple from the pointer and a pulse from the background orb.
  private void OnAnyClick(object sender, MouseButtonEventArgs e)
  {
    // The orb pulse is requested before the motion check, so only the ripple depends on the motion
    // and contrast settings.
    BackOrb.Shock(e.GetPosition(BackOrb));

    // With motion off or in high contrast the ripple is skipped.
    if (!Motion.Enabled || SystemParameters.HighContrast
        || TryFindResource("Brush.Brand.Accent") is not Brush accent)
      return;

    Point at = e.GetPosition(Ripples);
    var ring = new Ellipse
    {
      Width = 22,
      Height = 22,
      Stroke = accent,
      StrokeThickness = 1.5,
      Opacity = 0,
      IsHitTestVisible = false
    };
    // The ring is 22 pixels wide, so offsetting by 11 on each axis centres it on the pointer.
    Canvas.SetLeft(ring, at.X - 11);
    Canvas.SetTop(ring, at.Y - 11);
    Ripples.Children.Add(ring);

    Motion.Ring(ring, toScale: 3.4, duration: TimeSpan.FromMilliseconds(480));

    // The ring's visual is removed once it finishes, so clicks cost nothing at rest.
    var gone = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(520) };
    gone.Tick += (_, _) =>
    {
      gone.Stop();
      Ripples.Children.Remove(ring);
    };
    gone.Start();
  }

  // The drift runs while the window is in use: active and on screen. A minimized window
  // pays nothing, and a window behind another has nothing to show.
  private void UpdateAmbient()
  {
    // This test does not read the motion setting; ApplyMotion handles that case.
    bool wanted = IsActive && WindowState != WindowState.Minimized && !SystemParameters.HighContrast;
    if (wanted == _ambientRunning) return;

    if (_ambient == null)
      _ambient = (Storyboard)FindResource("Ambient");

    if (wanted)
    {
      // The flag takes whatever Begin reports, so if the loop did not start, the next call tries
      // again.
      _ambientRunning = Motion.Begin(_ambient, this);
    }
    else
    {
      Motion.Halt(_ambient, this);
      _ambientRunning = false;
    }
  }

  /// <summary>
  /// Unhooking the previous view model first prevents duplicate handlers, and it stops the old
  /// model from holding this window through its events.
  /// </summary>
  private void Attach(MainViewModel? main)
  {
    if (_main != null)
    {
      _main.Celebrate -= OnCelebrate;
      _main.FirstLoaded -= OnFirstLoaded;
      _main.PropertyChanged -= OnMainChanged;
    }

    _main = main;
    if (main == null) return;

    main.Celebrate += OnCelebrate;
    main.FirstLoaded += OnFirstLoaded;
    main.PropertyChanged += OnMainChanged;

    ApplyMotion(main.MotionOn);
  }

  // Starts at every launch; only skipping with a click ends it early. When it finishes it
  // hands off to the splash.
  private Storyboard? _introStory;
  /// <summary>
  /// _introDone means the intro should no longer run. _introEnding marks that the fade-out has
  /// begun, so EndIntro runs only once.
  /// </summary>
  private bool _introDone;
  private bool _introEnding;
  /// <summary>
  /// Measures how long the intro has been visible, for comparison against IntroMinimum.
  /// </summary>
  private readonly Stopwatch _introClock = new();

  private void StartIntro()
  {
    if (_introDone) return;
    // With motion off, the intro is hidden at once. There is no fade and no wait for the splash.
    if (!Motion.Enabled)
    {
      _introDone = true;
      Intro.Visibility = Visibility.Collapsed;
      return;
    }

    // The intro shows the app's version.
    var v = typeof(MainWindow).Assembly.GetName().Version;
    IntroVersion.Text = UiText.Format("Intro.Boot", v == null ? "?" : $"{v.Major}.{v.Minor}.{v.Build}");

    _introStory = (Storyboard)FindResource("IntroStory");
    Motion.Begin(_introStory, this);
    _introClock.Start();

    // Ends with the splash rather than a fixed clock: the splash runs while the catalog
    // loads, and handing over before it has finished would leave an empty window.
    // Once the intro is done some other way, the timer stops as well.
    var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
    timer.Tick += (_, _) =>
    {
      // If the splash ends at 1 s, the intro ends at the first tick after 2.8 s. If it ends at 4
      // s, the intro ends within 150 ms of that. With no view model attached, only a click or
      // _introDone ends it.
      if (_introDone || (_introClock.Elapsed >= IntroMinimum && _main is { ShowSplash: false }))
      {
        timer.Stop();
        EndIntro();
      }
    };
    timer.Start();
  }

  private void OnIntroClick(object sender, MouseButtonEventArgs e)
  {
    e.Handled = true;
    EndIntro();
  }

  private void EndIntro()
  {
    // Both the click and the timer call this method, and whichever comes second returns here.
    if (_introEnding || Intro.Visibility != Visibility.Visible) return;
    _introEnding = true;
    _introDone = true;

    // The orb swells a little while the rest of the intro fades, and the app is there
    // behind it.
    var orb = Motion.Own<ScaleTransform>(IntroOrb);
    // One animation scales the orb on both axes from 1 to 1.35, so it grows evenly while the intro
    // fades over the same 450 ms.
    var swell = new DoubleAnimation(1, 1.35, TimeSpan.FromMilliseconds(450)) { EasingFunction = Motion.EaseOut };
    Motion.Animate(orb, ScaleTransform.ScaleXProperty, swell);
    Motion.Animate(orb, ScaleTransform.ScaleYProperty, swell);

    var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(450)) { EasingFunction = Motion.EaseOut };
    fade.Completed += (_, _) => ClearIntro();

    // No animation to wait for means the intro still has to go.
    if (!Motion.Animate(Intro, OpacityProperty, fade)) ClearIntro();
  }

  private void OnMainChanged(object? sender, PropertyChangedEventArgs e)
  {
    if (e.PropertyName == nameof(MainViewModel.MotionOn) && _main != null)
      ApplyMotion(_main.MotionOn);
  }

  // Motion off means *motion* off: the entrance storyboards and the living loops stop, and
  // the states underneath still land. The glyph makes the setting visible from a distance.
  private void ApplyMotion(bool on)
  {
    Motion.UserOff = !on;
    MotionGlyph.Opacity = on ? 1.0 : 0.4;

    // UpdateAmbient's own test ignores this setting, so turning motion off halts the loop and
    // clears the flag here. Whether the following call starts it again is left to Motion.Begin.
    if (!on && _ambient != null)
    {
      Motion.Halt(_ambient, this);
      _ambientRunning = false;
    }
    UpdateAmbient();
  }

  // The first-launch screen or the tour is offered shortly after the first catalog — never
  // before it. The view model checks its own rule; the event only says when to ask.
  private void OnFirstLoaded()
  {
    // The 800 ms wait is fixed. The timer stops on its first tick, so the offer is made only once
    // per event.
    var delay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
    delay.Tick += (_, _) =>
    {
      delay.Stop();
      // The tour is offered only when ShowFirstLaunch returns false.
      if (_main is { } main && !main.ShowFirstLaunch())
        main.ShowTourOnce();
    };
    delay.Start();
  }

  protected override void OnPreviewKeyDown(KeyEventArgs e)
  {
    // This is an exact match, so Ctrl+Shift or Ctrl+Alt combinations do not count as Ctrl.
    bool ctrl = Keyboard.Modifiers == ModifierKeys.Control;

    // The tour owns the keyboard — it sits modal above everything, so an ordinary shortcut
    // must not act behind it. Only Tab passes through.
    if (_main?.Tour is { } tour)
    {
      switch (e.Key)
      {
        case Key.Escape: tour.SkipCommand.Execute(null); break;
        case Key.Right:
        case Key.Enter:
        case Key.Space: tour.NextCommand.Execute(null); break;
        case Key.Left: tour.BackCommand.Execute(null); break;
        case Key.Tab: base.OnPreviewKeyDown(e); return;
      }
      // Keys outside the switch are swallowed too, so nothing reaches the window behind the tour.
      e.Handled = true;
      return;
    }

    // Ctrl+K is the palette.
    if (_main is { } main)
    {
      if (e.Key == Key.K && ctrl)
      {
        TogglePalette(main);
        e.Handled = true;
        return;
      }

      // Ctrl+1..9 opens an entry by its position.
      int digit = e.Key is >= Key.D1 and <= Key.D9 ? e.Key - Key.D1
                : e.Key is >= Key.NumPad1 and <= Key.NumPad9 ? e.Key - Key.NumPad1
                : -1;
      if (ctrl && digit >= 0)
      {
        // The palette is closed first, so the opened entry is not left behind an open palette.
        main.Palette.Close();
        main.OpenAt(digit);
        e.Handled = true;
        return;
      }

      // F5 — re-read the install without a restart. Bare F5 only.
      if (e.Key == Key.F5 && Keyboard.Modifiers == ModifierKeys.None && main.RefreshCommand.CanExecute(null))
      {
        main.RefreshCommand.Execute(null);
        e.Handled = true;
        return;
      }
    }

    base.OnPreviewKeyDown(e);
  }

  private void OnSearch(object sender, RoutedEventArgs e)
  {
    if (_main is { } main) TogglePalette(main);
  }

  private void TogglePalette(MainViewModel main)
  {
    main.Palette.Toggle();
    if (main.Palette.IsOpen)
      Dispatcher.BeginInvoke(new Func<bool>(() => PaletteBox.Focus()), System.Windows.Threading.DispatcherPriority.Input);
  }

  // Typing filters; arrows move the selection; Enter runs it; Escape closes.
  private void OnPaletteKey(object sender, KeyEventArgs e)
  {
    var p = _main?.Palette;
    if (p == null) return;

    switch (e.Key)
    {
      case Key.Escape: p.Close(); e.Handled = true; break;
      // PaletteList.SelectedIndex follows Palette.SelectedIndex, so the list is scrolled after
      // Move to keep the new selection in view. Keys not matched here fall through to the TextBox,
      // where typing updates Query.
      case Key.Down: p.Move(1); PaletteList.ScrollIntoView(PaletteList.SelectedItem); e.Handled = true; break;
      case Key.Up: p.Move(-1); PaletteList.ScrollIntoView(PaletteList.SelectedItem); e.Handled = true; break;
      case Key.Enter: p.RunSelected(); e.Handled = true; break;
    }
  }

  private void OnPaletteClick(object sender, MouseButtonEventArgs e)
  {
    // ContainerFromElement walks up from the clicked element to its ListBoxItem. A click that is
    // not inside an item finds none and does nothing.
    if (e.OriginalSource is DependencyObject source
        && ItemsControl.ContainerFromElement(PaletteList, source) is ListBoxItem { DataContext: PaletteItem item })
      _main?.Palette.Run(item);
  }

  // Clicking the dim outside the panel closes it — there is no OK, nothing to confirm.
  private void OnPaletteBackdrop(object sender, MouseButtonEventArgs e) => _main?.Palette.Close();

  // A group that comes into view does not snap: its items rise ~6px and fade in over 180ms.
  // Nothing happens before the window has loaded.
  private void OnGroupItemsShown(object sender, DependencyPropertyChangedEventArgs e)
  {
    // Groups that become visible before the window has loaded appear without animation. Y runs
    // from -6 to 0, so the items settle into place from 6 pixels above.
    if (e.NewValue is true && sender is UIElement surface && IsLoaded)
    {
      Motion.Animate(Motion.Own<TranslateTransform>(surface), TranslateTransform.YProperty,
        new DoubleAnimation(-6, 0, TimeSpan.FromMilliseconds(180)) { EasingFunction = Motion.EaseOut });
      Motion.FadeIn(surface, TimeSpan.FromMilliseconds(180));
    }
  }

  private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

  // Toggles between maximized and normal; OnStateChanged adjusts the border and the glyph.
  private void OnMaximize(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

  private void OnClose(object sender, RoutedEventArgs e) => Close();

  // Maximized has no border and a restore glyph on the button. The margin keeps the content
  // inside the screen, which a borderless maximized window would otherwise overhang.
  private void OnStateChanged()
  {
    bool maximized = WindowState == WindowState.Maximized;
    // With a 4-pixel resize border on each side, for example, the maximized margin becomes 8 on
    // each side.
    var rb = SystemParameters.WindowResizeBorderThickness;

    Root.Margin = maximized
      ? new Thickness(rb.Left + 4, rb.Top + 4, rb.Right + 4, rb.Bottom + 4)
      : new Thickness(0);
    Root.BorderThickness = maximized ? new Thickness(0) : new Thickness(1);
    MaximizeGlyph.Data = (Geometry)FindResource(maximized ? "Icon.WindowRestore" : "Icon.Maximize");
  }

  private void OnToastLoaded(object sender, RoutedEventArgs e)
  {
    // Each toast Border is animated as the toast list creates it, sliding in over 48 units in 220
    // ms.
    if (sender is Border toast) Motion.SlideIn(toast, 48, TimeSpan.FromMilliseconds(220));
  }

  // A perfect launch: a toast, and with motion on, confetti and the banner.
  private void OnCelebrate()
  {
    // The toast is shown even when motion is off or no banner follows.
    _main?.Toasts.Show(Celebration.Perfect());
    if (!Motion.Enabled || _main == null) return;

    // Clearing first means a new celebration replaces any pieces left from an earlier one.
    Confetti.Children.Clear();
    // The floor of 400 by 300 gives the pieces room when the canvas has not been measured yet and
    // reports zero.
    double w = Math.Max(Confetti.ActualWidth, 400), h = Math.Max(Confetti.ActualHeight, 300);

    string[] keys = ["Color.Brand.Violet", "Color.Brand.Cyan", "Color.Brand.Accent",
                     "Color.State.Success", "Color.State.Warning", "Color.Text.Primary"];
    var rnd = new Random();
    for (int i = 0; i < 110; i++)
    {
      // Colours cycle through the six keys: piece 7 uses keys[1]. A key that is missing or is not
      // a Color gives white.
      Color color = (TryFindResource(keys[i % keys.Length]) as Color?) ?? Colors.White;
      var rect = new Rectangle
      {
        Width = rnd.Next(4, 8),
        Height = rnd.Next(8, 14),
        Fill = new SolidColorBrush(color),
        RenderTransformOrigin = new Point(.5, .5),
        RenderTransform = new RotateTransform(rnd.Next(0, 360)),
        Opacity = .95
      };
      double startX = rnd.NextDouble() * w;
      Canvas.SetLeft(rect, startX);
      Canvas.SetTop(rect, -20);
      Confetti.Children.Add(rect);

      // The longest delay plus the longest fall is 699 + 2499 = 3198 ms. Every piece therefore
      // lands before the 3200 ms celebration clears the canvas.
      var delay = TimeSpan.FromMilliseconds(rnd.Next(0, 700));
      var fall = TimeSpan.FromMilliseconds(rnd.Next(1600, 2500));
      var ease = new QuadraticEase { EasingMode = EasingMode.EaseIn };

      // Each piece falls once, drifting sideways and spinning.
      var down = new DoubleAnimation(-20, h + 20, fall) { BeginTime = delay, EasingFunction = ease };
      Motion.Animate(rect, Canvas.TopProperty, down);
      var across = new DoubleAnimation(startX, startX + rnd.Next(-120, 120), fall) { BeginTime = delay };
      Motion.Animate(rect, Canvas.LeftProperty, across);
      var spin = new DoubleAnimation(0, rnd.Next(-540, 540), fall) { BeginTime = delay };
      Motion.Animate((RotateTransform)rect.RenderTransform, RotateTransform.AngleProperty, spin);
    }

    PerfectBanner.Visibility = Visibility.Visible;
    var scale = (ScaleTransform)PerfectBanner.RenderTransform;
    var pop = new DoubleAnimation(.85, 1, TimeSpan.FromMilliseconds(320))
    { EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = .4 } };
    Motion.Animate(scale, ScaleTransform.ScaleXProperty, pop);
    Motion.Animate(scale, ScaleTransform.ScaleYProperty, pop);

    // The opacity goes 0 → 1 in 250 ms, holds until 2700 ms, then fades to 0 at 3200 ms.
    var hide = new DoubleAnimationUsingKeyFrames { Duration = CelebrationLength };
    hide.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
    hide.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(250))));
    hide.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(CelebrationLength - TimeSpan.FromMilliseconds(500))));
    hide.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(CelebrationLength)));
    hide.Completed += (_, _) => { PerfectBanner.Visibility = Visibility.Collapsed; Confetti.Children.Clear(); };
    Motion.Animate(PerfectBanner, OpacityProperty, hide);
  }

  // Removes the intro and stops its storyboard.
  private void ClearIntro()
  {
    Intro.Visibility = Visibility.Collapsed;
    // IntroStory contains endless loops (the ring spin and the dot blink), so it is halted rather
    // than left running behind the collapsed intro.
    if (_introStory != null) Motion.Halt(_introStory, this);
  }
}
