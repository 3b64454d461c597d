/*
 * Keeps the optimization screen in step with its view model. It scrolls the focused card into view
 * and refills the score ring whenever Score changes while the ring is visible. The subscription
 * follows the DataContext and is dropped on unload through Attach. When the hero becomes visible,
 * the ring fills from empty, the two hero strokes draw in with a stagger, and a full score adds a
 * glow after the fill.
 */
using EvraFen.App.ViewModels;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace EvraFen.App.Views;

/// <summary>
/// Optimization work surface: hero score, smart cards, and done list.
/// </summary>
public partial class OptimizationView : UserControl
{
    private OptimizationViewModel? _model;
    /// <summary>
    /// Dash length handed to Motion.Fill as the ring's empty offset; the fill eases from it down to
    /// the unfilled share.
    /// </summary>
    internal const double RingDash = 89.01179185171081;

    public OptimizationView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Attach(DataContext as OptimizationViewModel);
        Loaded += (_, _) => Attach(DataContext as OptimizationViewModel);
        Unloaded += (_, _) => Attach(null);
    }

    /// <summary>Follows the model: the scroll jump and the ring's settle both hang off it.</summary>
    private void Attach(OptimizationViewModel? model)
    {
        // The old model is unsubscribed before switching, so a replaced model cannot keep driving
        // this view.
        if (_model is not null)
            _model.PropertyChanged -= OnModelChanged;
        _model = model;
        if (_model is not null)
        {
            _model.PropertyChanged += OnModelChanged;
            // Scrolls at once, so a model that already has a focused card is shown on attach.
            BringFocusedIntoView();
        }
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A score change while the ring is hidden is skipped; OnHeroVisibleChanged fills to the
        // current score when it appears. A score of 75 gives fraction 0.75, so the ring settles at
        // a quarter of RingDash.
        if (e.PropertyName == nameof(OptimizationViewModel.Focused))
            BringFocusedIntoView();
        else if (e.PropertyName == nameof(OptimizationViewModel.Score) && HeroRing.IsVisible)
            Motion.Fill(HeroRing, RingDash, (_model?.Score ?? 0) / 100.0, TimeSpan.FromMilliseconds(800));
    }

    /// <summary>Runs when the hero becomes visible, so the ring animates on entry rather than jumping to its value.</summary>
    private void OnHeroVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only the change to visible animates; hiding leaves the ring as it is.
        if (e.NewValue is not true)
            return;
        var score = (_model ?? DataContext as OptimizationViewModel)?.Score ?? 0;
        Motion.Fill(HeroRing, RingDash, score / 100.0, TimeSpan.FromMilliseconds(800));
        // The flash begins at 800 ms, when the 800 ms fill ends, and peaks 80 ms into its 200 ms
        // run.
        if (score == 100)
            // A full score blooms once the fill completes, so the close reads as earned.
            Motion.Flash(HeroRing,
                (Color)FindResource("Color.Brand.Cyan"),
                TimeSpan.FromMilliseconds(800), TimeSpan.FromMilliseconds(200));
        // The second stroke starts 260 ms in, while the first is still within its 380 ms draw.
        Draw(HeroStroke1, TimeSpan.Zero);
        Draw(HeroStroke2, TimeSpan.FromMilliseconds(260));
    }

    /// <summary>A short grow of the stroke's dash offset, started after <paramref name="delay"/>.</summary>
    private static void Draw(Path stroke, TimeSpan delay) => Motion.Animate(stroke,
        Shape.StrokeDashOffsetProperty,
        new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(380))
        {
            BeginTime = delay,
            EasingFunction = Motion.EaseOut
        });

    /// <summary>Scrolls the focused card into view once its container is laid out.</summary>
    private void BringFocusedIntoView()
    {
        TweakCardViewModel? card = _model?.Focused;
        if (card is null)
            return;
        // Loaded priority waits until layout has run, so the item container exists and has its
        // ActualHeight.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            // The card may sit in any of the three lists; the first list whose generator has
            // produced a container for it wins, and none found means no scroll.
            var container = new[] { CardList, DoneList, NotConcernedList }
                .Select(list => list.ItemContainerGenerator.ContainerFromItem(card))
                .OfType<FrameworkElement>()
                .FirstOrDefault();
            // A card taller than the viewport would scroll its top out of sight; clamp the target height
            // so the card's top stays visible.
            container?.BringIntoView(new(0, 0, container.ActualWidth, Math.Min(container.ActualHeight, Scroll.ViewportHeight)));
        });
    }
}
