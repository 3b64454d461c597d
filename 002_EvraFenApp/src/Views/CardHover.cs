/*
 * Adds an opt-in hover to Border cards through the attached IsEnabled property, which wires
 * MouseEnter, MouseLeave and Unloaded handlers on that border. Entering lifts the card, fades a
 * per-card clone of the sheen brush toward hover colours and shows a HaloAdorner, hiding the halo
 * of the nearest enclosing hover card. Leaving reverses each step and brings back the outer halo
 * if the cursor is still over it. Per-border state lives in two private attached properties, the
 * cloned brush and the live halo, and each handler checks them before acting.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace EvraFen.App.Views;

/// <summary>
/// Interactivity without logic: a card is readable immediately and responds under a cursor.
/// Hover lifts the card, fades its border sheen and shows a halo with corner brackets that lock on.
/// High contrast turns the hover off.
/// </summary>
public static partial class CardHover
{
    /// <summary>
    /// Shared by the lift, the brush fades and the halo fade; the bracket settle uses its own
    /// LockOn time.
    /// </summary>
    private static readonly TimeSpan Duration = TimeSpan.FromMilliseconds(150);

    /// <summary>Turns the hover on for a Border.</summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(CardHover),
            new PropertyMetadata(false, OnChanged));

    /// <summary>
    /// Holds the clone Lighten installed, so Darken can tell its own brush from one set elsewhere.
    /// </summary>
    private static readonly DependencyProperty BrushProperty =
        DependencyProperty.RegisterAttached("Brush", typeof(LinearGradientBrush), typeof(CardHover));

    /// <summary>
    /// Names only a live halo: it is cleared as soon as that halo starts hiding.
    /// </summary>
    private static readonly DependencyProperty HaloProperty =
        DependencyProperty.RegisterAttached("Halo", typeof(HaloAdorner), typeof(CardHover));

    public static bool GetIsEnabled(DependencyObject element) => (bool)element.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject element, bool value) => element.SetValue(IsEnabledProperty, value);

    private static void OnChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        // On any element other than a Border the property is stored but does nothing.
        if (element is not Border border) return;

        // Handlers are removed first, so setting true twice does not subscribe twice and setting
        // false leaves none attached.
        border.MouseEnter -= OnEnter;
        border.MouseLeave -= OnLeave;
        border.Unloaded -= OnUnloaded;
        if (e.NewValue is bool on && on)
        {
            border.MouseEnter += OnEnter;
            border.MouseLeave += OnLeave;
            // The halo adorner goes with the card when it unloads.
            border.Unloaded += OnUnloaded;
        }
    }

    private static void OnEnter(object sender, MouseEventArgs e)
    {
        var border = (Border)sender;

        // High contrast skips the hover: no lift, no sheen, no halo.
        if (SystemParameters.HighContrast) return;

        Lighten(border);
        Motion.Lift(border, -3, Duration);

        // Only the innermost hovered card shows a halo: the enclosing card's halo fades
        // while the cursor is on a nested one.
        var outer = OuterCard(border);
        if (outer != null)
        {
            HideHalo(outer);
        }

        ShowHalo(border);
    }

    private static void OnLeave(object sender, MouseEventArgs e)
    {
        var border = (Border)sender;

        Darken(border);
        // Darken and HideHalo return early when their attached state is absent, so leaving runs
        // them even under high contrast.
        HideHalo(border);

        // Only an unfrozen translate is the lift's own transform; anything else is left alone.
        if (border.RenderTransform is TranslateTransform { IsFrozen: false })
        {
            Motion.Lift(border, 0, Duration);
        }

        // Stepping off the inner card back onto the outer one brings the outer one's halo back.
        if (!SystemParameters.HighContrast)
        {
            var outer = OuterCard(border);
            if (outer != null && outer.IsMouseOver)
            {
                ShowHalo(outer);
            }
        }
    }

    private static void OnUnloaded(object sender, RoutedEventArgs e)
    {
        var border = (Border)sender;

        // An unloaded card drops its halo at once, without a fade, so no adorner stays behind in
        // the layer.
        if (border.GetValue(HaloProperty) is HaloAdorner halo)
        {
            border.ClearValue(HaloProperty);
            halo.Detach();
        }
    }

    private static void Lighten(Border border)
    {
        // A custom brush is never replaced by the hover: only a border whose brush still
        // comes from a style is touched, and the sheen fades rather than stepping.
        if (DependencyPropertyHelper.GetValueSource(border, Border.BorderBrushProperty).BaseValueSource is not (BaseValueSource.Style or BaseValueSource.ImplicitStyleReference))
        {
            return;
        }

        // The sheen must be a two-stop gradient and both hover colors must be defined.
        if (border.TryFindResource("Brush.Line.Sheen") is not LinearGradientBrush { GradientStops.Count: 2 } source
            || border.TryFindResource("Color.Line.HoverSheen") is not Color sheen
            || border.TryFindResource("Color.Line.Hover") is not Color hover)
        {
            return;
        }

        // A cloned brush per border keeps one card's fade off its neighbours.
        var brush = source.Clone();
        // The clone is recorded before it becomes the local BorderBrush, which is what Darken
        // later compares against.
        border.SetValue(BrushProperty, brush);
        border.BorderBrush = brush;
        // The first stop fades to the hover sheen colour and the second to the hover line colour.
        Fade(brush.GradientStops[0], sheen, null);
        Fade(brush.GradientStops[1], hover, null);
    }

    private static void Darken(Border border)
    {
        // Only the brush this hover set is faded back.
        if (border.GetValue(BrushProperty) is not LinearGradientBrush brush
            || border.ReadLocalValue(Border.BorderBrushProperty) != brush
            || border.TryFindResource("Color.Line.Sheen") is not Color sheen
            || border.TryFindResource("Color.Line.Border") is not Color rest)
        {
            return;
        }

        // Cleared before the fade, so entering again during the fade-out clones a fresh brush
        // instead of reusing this one.
        border.ClearValue(BrushProperty);

        Fade(brush.GradientStops[0], sheen, null);

        // The rest color is applied once the stop reaches it; then the brush is dropped so resource changes reach this card again.
        if (!Fade(brush.GradientStops[1], rest, () =>
           {
               if (border.ReadLocalValue(Border.BorderBrushProperty) == brush) border.ClearValue(Border.BorderBrushProperty);
           }))
        {
            // No animation ran, so the callback will never fire; the local brush is cleared here
            // and the border falls back to its style brush.
            if (border.ReadLocalValue(Border.BorderBrushProperty) == brush) border.ClearValue(Border.BorderBrushProperty);
        }
    }

    /// <summary>Animates a stop toward a color; when motion is off the color is set directly.<para/>
    /// Returns false when no animation runs, so the callback never fires: the caller then settles the border itself.</summary>
    private static bool Fade(GradientStop stop, Color to, Action? done)
    {
        var animation = new ColorAnimation(to, Duration) { EasingFunction = Motion.EaseOut };
        if (done != null) animation.Completed += (_, _) => done();

        if (Motion.Animate(stop, GradientStop.ColorProperty, animation)) return true;

        // Without an animation the colour is set directly, so the stop still ends on the target.
        stop.Color = to;
        return false;
    }

    private static void ShowHalo(Border border)
    {
        // A card that still holds a halo reuses it instead of stacking a second adorner.
        if (border.GetValue(HaloProperty) is HaloAdorner existing)
        {
            existing.FadeIn();
            return;
        }

        // Missing glow or colour resources, or no adorner layer above the card, leave the card
        // without a halo.
        if (border.TryFindResource("Glow.Card") is not DropShadowEffect glow
            || border.TryFindResource("Color.Brand.Accent") is not Color accent
            || border.TryFindResource("Color.Brand.Accent") is not Color bracket
            || AdornerLayer.GetAdornerLayer(border) is not { } layer)
        {
            return;
        }

        var halo = new HaloAdorner(border, layer, glow, accent, bracket);
        // Recorded on the card before being added and faded in, so HideHalo and OnUnloaded can
        // find it.
        border.SetValue(HaloProperty, halo);
        layer.Add(halo);
        halo.FadeIn();
    }

    private static void HideHalo(Border border)
    {
        if (border.GetValue(HaloProperty) is not HaloAdorner halo) return;

        // Clearing first lets ShowHalo build a new halo while this one fades out, and the fade's
        // completion check then finds the card no longer holds it.
        border.ClearValue(HaloProperty);
        halo.FadeOutAndDetach();
    }

    /// <summary>The nearest enclosing Border with the hover enabled, or null.</summary>
    private static Border? OuterCard(DependencyObject card)
    {
        // Stops at the first hover-enabled Border going up, so only the immediate enclosing card
        // is affected, not cards further out.
        for (var parent = VisualTreeHelper.GetParent(card); parent != null; parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is Border border && GetIsEnabled(border))
            {
                return border;
            }
        }

        return null;
    }

    /// <summary>The card keeps its layout: the halo lives in the adorner layer ABOVE it,
    /// so it fades without moving a pixel.</summary>
    private sealed class HaloAdorner : Adorner
    {
        /// <summary>The glow expands this far outside the card edge. One constant for adorner size,
        /// transform origin (the adorner is inset by it) and corner inflation — they must stay one number.</summary>
        private const double Spread = 24;

        /// <summary>
        /// Gap is how far the corner brackets stand off the card edge; Arm is the length of each
        /// bracket leg.
        /// </summary>
        private const double Gap = 6;
        private const double Arm = 12;
        private static readonly TimeSpan LockOn = TimeSpan.FromMilliseconds(280);

        private readonly Border _card;
        private readonly AdornerLayer _layer;
        private readonly Border _shape;
        private readonly Path _brackets;
        /// <summary>
        /// The bracket path's render transform; FadeIn animates its scale for the lock-on.
        /// </summary>
        private readonly ScaleTransform _lock = new(1, 1);
        private readonly Grid _root = new();

        public HaloAdorner(Border card, AdornerLayer layer, DropShadowEffect glow, Color accent, Color bracket)
            : base(card)
        {
            _card = card;
            _layer = layer;
            // Mouse input passes through the halo, and it stays transparent until FadeIn.
            IsHitTestVisible = false;
            Opacity = 0;

            // The accent-filled shape is clipped to the ring between the card edge and the outer
            // shadow edge, so only its glow shows around the card.
            _shape = new Border
            {
                Background = Frozen(new SolidColorBrush(accent)),
                Effect = glow,
                Margin = new Thickness(Spread + 1),
            };

            _brackets = new Path
            {
                Stroke = Frozen(new SolidColorBrush(bracket)),
                StrokeThickness = 1.5,
                SnapsToDevicePixels = true,
                RenderTransform = _lock,
                RenderTransformOrigin = new Point(.5, .5),
            };

            _root.Children.Add(_shape);
            _root.Children.Add(_brackets);
            // The grid is the adorner's only visual child, matching VisualChildrenCount and
            // GetVisualChild.
            AddVisualChild(_root);
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => _root;

        protected override Size MeasureOverride(Size constraint)
        {
            // The grid gets the card size plus Spread on every side, so a 200×100 card gives
            // 248×148, while the adorner reports only the card size.
            _root.Measure(new Size(AdornedElement.RenderSize.Width + 2 * Spread, AdornedElement.RenderSize.Height + 2 * Spread));
            return AdornedElement.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var size = AdornedElement.RenderSize;
            var outer = new Rect(0, 0, size.Width + 2 * Spread, size.Height + 2 * Spread);
            var inner = new Rect(Spread, Spread, size.Width, size.Height);

            // The fill's corners sit one pixel inside the card's.
            var corner = _card.CornerRadius;
            // Example: radius 8 becomes 7 and radius 0 stays 0.
            _shape.CornerRadius = new CornerRadius(Math.Max(0, corner.TopLeft - 1), Math.Max(0, corner.TopRight - 1), Math.Max(0, corner.BottomRight - 1), Math.Max(0, corner.BottomLeft - 1));

            // The clip keeps the outer rectangle minus the card's rounded shape, so the fill is
            // hidden under the card and only its glow and the brackets outside it show.
            var ring = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(outer), Rounded(inner, corner));
            ring.Freeze();
            _root.Clip = ring;
            // For a 200×100 card the brackets run from 18 to 230 across and from 18 to 130 down in
            // grid coordinates: 24 − 6 on one side, 24 + 200 + 6 on the other.
            _brackets.Data = Brackets(inner);

            // Arranging at (−Spread, −Spread) centres the larger grid on the card, so the inner
            // rectangle lands exactly on the card's bounds.
            _root.Arrange(new Rect(-Spread, -Spread, outer.Width, outer.Height));
            return finalSize;
        }

        public void FadeIn()
        {
            // When Motion does not animate, any running opacity animation is stopped so it cannot
            // hide the local value of 1, and the brackets skip the settle.
            if (!Motion.Animate(this, OpacityProperty, new DoubleAnimation(1, CardHover.Duration) { EasingFunction = Motion.EaseOut }))
            {
                Motion.Stop(this, OpacityProperty);
                Opacity = 1;
                return;
            }

            // The brackets are part of the same materialization: they overshoot the halo by a hair and
            // settle, as if the focus arms just locked. Scaling the adorner itself would also have moved the ring shadow.
            var settle = new DoubleAnimation(1.08, 1, LockOn) { EasingFunction = Motion.EaseOut };
            // One animation instance drives both axes, so the brackets shrink evenly from 1.08 to
            // 1 about the path's centre over 280 ms.
            Motion.Animate(_lock, ScaleTransform.ScaleXProperty, settle);
            Motion.Animate(_lock, ScaleTransform.ScaleYProperty, settle);
        }

        public void FadeOutAndDetach()
        {
            var fade = new DoubleAnimation(0, CardHover.Duration) { EasingFunction = Motion.EaseOut };
            fade.Completed += (_, _) =>
            {
                // Stays only if the card holds this halo again by the time the fade ends.
                if (_card.GetValue(HaloProperty) != this) Detach();
            };

            // With no animation the halo leaves the layer at once; otherwise it leaves when the
            // fade completes.
            if (!Motion.Animate(this, OpacityProperty, fade)) Detach();
        }

        public void Detach() => _layer.Remove(this);

        private static Geometry Rounded(Rect r, CornerRadius c)
        {
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                // Traces the card outline clockwise from the end of the top-left corner, each side
                // a line and each corner an arc whose radius is that corner's value.
                ctx.BeginFigure(new Point(r.Left + c.TopLeft, r.Top), true, true);
                ctx.LineTo(new Point(r.Right - c.TopRight, r.Top), true, false);
                ctx.ArcTo(new Point(r.Right, r.Top + c.TopRight), new Size(c.TopRight, c.TopRight), 0, false, SweepDirection.Clockwise, true, false);
                ctx.LineTo(new Point(r.Right, r.Bottom - c.BottomRight), true, false);
                ctx.ArcTo(new Point(r.Right - c.BottomRight, r.Bottom), new Size(c.BottomRight, c.BottomRight), 0, false, SweepDirection.Clockwise, true, false);
                ctx.LineTo(new Point(r.Left + c.BottomLeft, r.Bottom), true, false);
                ctx.ArcTo(new Point(r.Left, r.Bottom - c.BottomLeft), new Size(c.BottomLeft, c.BottomLeft), 0, false, SweepDirection.Clockwise, true, false);
                ctx.LineTo(new Point(r.Left, r.Top + c.TopLeft), true, false);
                ctx.ArcTo(new Point(r.Left + c.TopLeft, r.Top), new Size(c.TopLeft, c.TopLeft), 0, false, SweepDirection.Clockwise, true, false);
            }

            g.Freeze();
            return g;
        }

        private static Geometry Brackets(Rect r)
        {
            double l = r.Left - Gap, t = r.Top - Gap, rt = r.Right + Gap, b = r.Bottom + Gap;

            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                // Each call draws one L, a leg of Arm length into the corner and a leg out along
                // the next edge, going clockwise from top-left.
                Corner(ctx, new Point(l, t + Arm), new Point(l, t), new Point(l + Arm, t));
                Corner(ctx, new Point(rt - Arm, t), new Point(rt, t), new Point(rt, t + Arm));
                Corner(ctx, new Point(rt, b - Arm), new Point(rt, b), new Point(rt - Arm, b));
                Corner(ctx, new Point(l + Arm, b), new Point(l, b), new Point(l, b - Arm));
            }

            g.Freeze();
            return g;
        }

        private static void Corner(StreamGeometryContext g, Point from, Point corner, Point to)
        {
            // The figure is open and unfilled, so only the stroke shows and the four corners stay
            // separate.
            g.BeginFigure(from, false, false);
            g.LineTo(corner, true, false);
            g.LineTo(to, true, false);
        }

        private static SolidColorBrush Frozen(SolidColorBrush brush)
        {
            brush.Freeze();
            return brush;
        }
    }
}
