/*
 * Runs the guided tour. TourTarget tags elements with a key and finds them by a breadth-first
 * search of the window's visual tree. TourView dims its stage with a geometry that cuts a rounded
 * hole over the current target. When loaded it attaches to a TourViewModel, and each Index change
 * schedules Show, which brings the target into view and then calls Place to move the hole, the
 * ring and the caption. Resizing re-places without animation after the first placement.
 */
using EvraFen.App.ViewModels;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace EvraFen.App.Views;

// A named point in the visual tree, for the tour to find.
public static class TourTarget
{
    /// <summary>
    /// No default is given, so untagged elements read null and never match a non-null key.
    /// </summary>
    public static readonly DependencyProperty KeyProperty =
        DependencyProperty.RegisterAttached("Key", typeof(string), typeof(TourTarget));

    public static string? GetKey(DependencyObject element) =>
        (string?)element.GetValue(KeyProperty);

    public static void SetKey(DependencyObject element, string? value) =>
        element.SetValue(KeyProperty, value);

    // The tagged element in the visual tree under root, ignoring the
    // overlay itself. Visual tree only.
    public static FrameworkElement? Find(
        DependencyObject root, string key, DependencyObject? exclude = null)
    {
        // The search is breadth-first, so the shallowest match wins. The excluded node is skipped
        // with its whole subtree, because its children are never enqueued.
        var queue = new Queue<DependencyObject>();
        queue.Enqueue(root);
        while (queue.Count > 0)
        {
            var node = queue.Dequeue();
            if (ReferenceEquals(node, exclude)) continue;

            // A tagged element that is hidden or has zero size doesn't count, but its children are
            // still searched.
            if (node is FrameworkElement fe
                && fe.IsVisible && fe.ActualWidth > 0 && fe.ActualHeight > 0
                && GetKey(fe) == key)
                return fe;

            // VisualTreeHelper only accepts Visual or Visual3D nodes, so any other node ends its
            // branch.
            if (node is Visual or System.Windows.Media.Media3D.Visual3D)
                for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
                    queue.Enqueue(VisualTreeHelper.GetChild(node, i));
        }
        return null;
    }
}

// The orienting tour: a dim over the whole window, the current target lit
// through it, and its caption beside it. The ring glides from one target
// to the next rather than jumping.
public partial class TourView : UserControl
{
    private static readonly System.TimeSpan GlideTime = System.TimeSpan.FromMilliseconds(320);
    private static readonly System.TimeSpan FadeTime = System.TimeSpan.FromMilliseconds(220);
    private const double Gap = 8;      // the ring's air around the target
    private const double CardGap = 22; // and between the ring and the caption
    private const double Edge = 16;    // the caption never nears a window edge

    /// <summary>
    /// _full covers the stage and _hole is cut from it. Both stay the same instances, so updating
    /// them changes Shade's combined geometry in place.
    /// </summary>
    private readonly RectangleGeometry _full = new();
    private readonly RectangleGeometry _hole = new() { RadiusX = 12, RadiusY = 12 };
    private TourViewModel? _model;
    /// <summary>
    /// False until the first Place after each Attach. It makes that first placement jump instead of
    /// glide, and gates OnSizeChanged.
    /// </summary>
    private bool _placed;

    public TourView()
    {
        InitializeComponent();
        Shade.Data = new CombinedGeometry(GeometryCombineMode.Exclude, _full, _hole);
        // Detaching first keeps the handler on one model at most. Before loading, OnLoaded does
        // the attaching.
        DataContextChanged += (_, _) =>
        {
            Detach();
            if (IsLoaded) Attach();
        };
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The dim is the theme's own ground at high opacity.
        var bg = TryFindResource("Color.Bg.Page") is Color c ? c
            : Color.FromRgb(0x09, 0x09, 0x0A);
        // An alpha of 0xC8 out of 0xFF leaves the dim about 78% opaque.
        Shade.Fill = new SolidColorBrush(Color.FromArgb(0xC8, bg.R, bg.G, bg.B));
        Focus(); // so Escape and the arrows reach this overlay, not the app behind it
        Motion.FadeIn(this, System.TimeSpan.FromMilliseconds(260));
        Attach();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => Detach();

    private void Attach()
    {
        _model = DataContext as TourViewModel;
        if (_model is null) return;
        _model.PropertyChanged += OnModelChanged;
        // Reset so the first step on a new model appears in place instead of gliding from the old
        // one.
        _placed = false;
        Show();
    }

    private void Detach()
    {
        if (_model is not null)
        {
            _model.PropertyChanged -= OnModelChanged;
            _model = null;
        }
    }

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only step changes re-place the overlay; other model properties are ignored.
        if (e.PropertyName != nameof(TourViewModel.Index)) return;
        Show();
        // The caption settles in, rising a few pixels under its own fade.
        Motion.Animate(Motion.Own<TranslateTransform>(Words), TranslateTransform.YProperty,
            new DoubleAnimation(10, 0, FadeTime) { EasingFunction = Motion.EaseOut });
        Motion.FadeIn(Words, FadeTime);
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Once placed, resizing re-lays at once without a glide, so the hole keeps up with a
        // stretching window.
        if (!_placed || _model is null) return;
        Place(Target(_model.Current), animate: false);
    }

    private void Show()
    {
        // Two passes at Loaded priority: the first lets pending layout finish before the target is
        // scrolled into view, and the second reads bounds after that scroll has been laid out.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            // The model may have been detached while this call was queued.
            if (_model is null) return;
            Target(_model.Current)?.BringIntoView();
            // The jump lands before it is drawn, so the hole appears where
            // the element will be rather than sliding there afterwards.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
            {
                if (_model is null) return;
                // animate is false on the first placement and true on later steps, so only
                // step-to-step moves glide.
                Place(Target(_model.Current), animate: _placed);
                Next.Focus(); // keyboard use moves the focus with the step
            });
        });
    }

    private FrameworkElement? Target(TourStep step)
    {
        // A step with no Target key, or a view not hosted in a window, gives null, which Place
        // lays out centred and unlit.
        if (step.Target is not { } key || Window.GetWindow(this) is not { } window)
            return null;
        // Excluding this overlay keeps its own elements from matching.
        return TourTarget.Find(window, key, exclude: this);
    }

    private void Place(FrameworkElement? target, bool animate)
    {
        var stage = new Rect(0, 0, Stage.ActualWidth, Stage.ActualHeight);
        // Before the stage is laid out its width is zero, so nothing is placed and _placed stays
        // false.
        if (stage.IsEmpty || stage.Width <= 0) return;
        _full.Rect = stage;

        // No target is the welcome and the outro: centred, nothing lit.
        var hole = new Rect(stage.Width / 2, stage.Height / 2, 0, 0);
        if (target is not null && Bounds(target) is { } bounds)
        {
            // For example, a 100×40 target at (50, 60) becomes a 116×56 ring area at (42, 52).
            bounds.Inflate(Gap, Gap);
            // A target partly off screen is clipped to a frame that keeps
            // clear of the very edge.
            bounds.Intersect(new Rect(stage.X + 2, stage.Y + 2, stage.Width - 4, stage.Height - 4));
            if (!bounds.IsEmpty) hole = bounds;
        }
        // A hole with no width counts as unlit, which fades the ring out and centres the caption.
        var lit = hole.Width > 0;

        // The caption is measured at its own width before it is placed.
        Card.Measure(new Size(Card.Width, double.PositiveInfinity));
        var where = Position(hole, Card.DesiredSize, stage, lit);

        GlideRect(hole, animate);
        Glide(Ring, Canvas.LeftProperty, hole.X, animate);
        Glide(Ring, Canvas.TopProperty, hole.Y, animate);
        Glide(Ring, FrameworkElement.WidthProperty, hole.Width, animate);
        Glide(Ring, FrameworkElement.HeightProperty, hole.Height, animate);
        Glide(Ring, OpacityProperty, lit ? 1 : 0, animate);

        Glide(Card, Canvas.LeftProperty, where.X, animate);
        Glide(Card, Canvas.TopProperty, where.Y, animate);
        _placed = true;
    }

    // Where the target now is, in the stage's own space. Null where it
    // cannot be mapped onto the stage.
    private Rect? Bounds(FrameworkElement target)
    {
        try
        {
            // RenderSize is in the target's own space and is mapped through every transform
            // between it and the stage.
            return target.TransformToVisual(Stage).TransformBounds(new Rect(target.RenderSize));
        }
        catch (System.InvalidOperationException)
        {
            return null; // in the visual tree but not this one's
        }
    }

    // The caption goes where there is room: beside the target if one exists,
    // below or above it otherwise, and centred over the dim when there is none.
    internal static Point Position(Rect hole, Size card, Rect stage, bool lit)
    {
        // Clamps a caption origin to stay Edge from each side. When the caption is wider than the
        // stage minus both edges, the upper bound falls back to Edge so the minimum never exceeds
        // the maximum.
        double X(double x) => System.Math.Clamp(x, Edge, System.Math.Max(Edge, stage.Width - card.Width - Edge));
        double Y(double y) => System.Math.Clamp(y, Edge, System.Math.Max(Edge, stage.Height - card.Height - Edge));

        if (!lit)
            return new Point(
                System.Math.Max(Edge, (stage.Width - card.Width) / 2),
                System.Math.Max(Edge, (stage.Height - card.Height) / 2));
        // Sides are tried in order: right, left, below, above. For example, on a 1000-wide stage
        // with a 300-wide card and a hole whose right edge is at 600, 600+22+300+16 = 938 ≤ 1000,
        // so the card goes at x 622, with its top aligned to the hole and clamped.
        if (hole.Right + CardGap + card.Width + Edge <= stage.Width)
            return new Point(hole.Right + CardGap, Y(hole.Top));
        if (hole.Left - CardGap - card.Width >= Edge)
            return new Point(hole.Left - CardGap - card.Width, Y(hole.Top));
        if (hole.Bottom + CardGap + card.Height + Edge <= stage.Height)
            return new Point(X(hole.Left), hole.Bottom + CardGap);
        if (hole.Top - CardGap - card.Height >= Edge)
            return new Point(X(hole.Left), hole.Top - CardGap - card.Height);
        // With no side free, the caption overlaps the hole's bottom-right corner, inset by Edge,
        // and is clamped onto the stage.
        return new Point(X(hole.Right - card.Width - Edge),
            Y(hole.Bottom - card.Height - Edge));
    }

    private static void Glide(UIElement element, DependencyProperty property, double to, bool animate)
    {
        // GetValue returns any running glide's current value, so an interrupted glide continues
        // from where it is. An unset Width or Height reads NaN, so the ring's first size is set
        // without animating.
        var from = (element.GetValue(property) as double?) ?? double.NaN;
        Motion.Stop(element, property);
        element.SetValue(property, to);
        // Moves of half a pixel or less are applied directly, without a glide.
        if (animate && !double.IsNaN(from) && System.Math.Abs(from - to) > 0.5)
            Motion.Animate(element, property,
                new DoubleAnimation(from, to, GlideTime) { EasingFunction = Motion.EaseOut });
    }

    // The dim's hole moves with the ring.
    private void GlideRect(Rect to, bool animate)
    {
        // Read before stopping, so it includes any running glide's current rect.
        var from = _hole.Rect;
        Motion.Stop(_hole, RectangleGeometry.RectProperty);
        _hole.Rect = to;
        if (animate && from != to)
            Motion.Animate(_hole, RectangleGeometry.RectProperty,
                new RectAnimation(from, to, GlideTime) { EasingFunction = Motion.EaseOut });
    }
}
