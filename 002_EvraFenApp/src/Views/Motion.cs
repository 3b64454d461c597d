/*
 * Gates code-driven animation behind one check, the user opt-out plus high contrast, while the
 * Force variants skip only the opt-out. The public helpers build timelines that share the frozen
 * EaseOut curve and pass them to the two private Start overloads. Those overloads turn a refused
 * animation or storyboard into a false return instead of an exception. Scale helpers reuse or
 * install the element's own ScaleTransform through ScaleOf. Changing UserOff raises
 * StaticPropertyChanged for XamlOn, so Xaml bindings to it re-read the switch.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace EvraFen.App.Views;

/// <summary>Global motion switch. Check this before running any animation in code.</summary>
public static partial class Motion
{
    /// <summary>
    /// Backing field for UserOff, so the setter can compare and notify only on a real change.
    /// </summary>
    private static bool _userOff;

    /// <summary>The master ease every move shares, frozen so one curve is exactly handed in and out.</summary>
    public static readonly IEasingFunction EaseOut = Frozen(new() { EasingMode = EasingMode.EaseOut });

    /// <summary>User opt-out of motion.</summary>
    public static bool UserOff
    {
        get => _userOff;
        set
        {
            // An unchanged value raises nothing, so bound styles are not re-evaluated for no
            // reason.
            if (_userOff == value) return;

            _userOff = value;
            // The event names XamlOn, not UserOff, because XamlOn is the path Xaml binds to; WPF
            // listens for StaticPropertyChanged with PropertyChangedEventArgs to refresh bindings
            // to static properties.
            StaticPropertyChanged?.Invoke(null, new(nameof(XamlOn)));
        }
    }

    /// <summary>Test seam: the check behind <see cref="Enabled"/>; by default the user opt-out and high contrast.</summary>
    public static Func<bool> IsEnabled { get; set; } = () => !UserOff && !SystemParameters.HighContrast;

    /// <summary>Whether animation should run now.</summary>
    public static bool Enabled => IsEnabled();

    /// <summary>The <c>Motion.XamlOn</c> binding path the <c>{x:Static}</c> markup extensions point at.</summary>
    public static bool XamlOn => Enabled;

    /// <summary>Raised when a static this class exposes to Xaml changes, so a bound style can re-evaluate.</summary>
    public static event EventHandler<PropertyChangedEventArgs>? StaticPropertyChanged;

    /// <summary>
    /// Starts a hand-off the caller stops by animating the same property again, so a locked
    /// target (a frozen brush, a shared singleton) is returned unanimated rather than thrown on.
    /// </summary>
    public static bool Animate(IAnimatable target, DependencyProperty property, AnimationTimeline animation) =>
        Enabled && Start(target, property, animation);

    /// <summary>
    /// WPF removes the property's animations when BeginAnimation gets a null timeline, so the
    /// property falls back to its base value; this runs whatever the motion switch says.
    /// </summary>
    public static void Stop(IAnimatable target, DependencyProperty property) => Start(target, property, null);

    /// <summary>
    /// Short-circuits when motion is off, so the storyboard is never begun and false comes back.
    /// </summary>
    public static bool Begin(Storyboard storyboard, FrameworkElement container) =>
        Enabled && Start(storyboard, container);

    /// <summary>For state the surface shows even when the pref asks no motion, like a live value.</summary>
    public static bool ForceAnimate(IAnimatable target, DependencyProperty property, AnimationTimeline animation) =>
        !SystemParameters.HighContrast && Start(target, property, animation);

    /// <summary>
    /// Like ForceAnimate, this ignores UserOff and the IsEnabled seam and yields only to high
    /// contrast.
    /// </summary>
    public static bool ForceBegin(Storyboard storyboard, FrameworkElement container) =>
        !SystemParameters.HighContrast && Start(storyboard, container);

    /// <summary>
    /// Begins the animation, returning false rather than throwing when the target refuses it:
    /// a missed transition is a pop, a crash here takes the visual tree down.
    /// </summary>
    private static bool Start(IAnimatable target, DependencyProperty property, AnimationTimeline? animation)
    {
        // A frozen target only throws on use; report a refusal instead.
        if (target is Freezable { IsFrozen: true })
            return false;
        // The catch still covers targets that refuse the animation in other ways after the frozen
        // check passes.
        try
        {
            // A null animation here clears the property, which is how Stop and the no-motion path
            // of Fill reuse this method.
            target.BeginAnimation(property, animation);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// The per-frame clock WPF has no animation for. Replaces its own earlier subscription, so calls may follow
    /// each other without a paired off; false means motion is off and none was registered.
    /// </summary>
    public static bool Frames(EventHandler handler, bool on)
    {
        // Removing first makes repeated calls idempotent, and removing a handler that was never
        // added does nothing; passing on=false is therefore how a caller unsubscribes.
        CompositionTarget.Rendering -= handler;
        if (!on || !Enabled || SystemParameters.HighContrast)
            return false;

        CompositionTarget.Rendering += handler;
        return true;
    }

    /// <summary>Stops a storyboard that was started with <see cref="Begin"/>, returning untargeted animations to their base values.</summary>
    public static void Halt(Storyboard storyboard, FrameworkElement container)
    {
        // A failed stop is swallowed, so halting a storyboard that never started costs nothing.
        try { storyboard.Stop(container); }
        catch (InvalidOperationException) { }
    }

    /// <summary>Begins a storyboard, which re-begins an active one rather than stacking a second; false on a frozen target.</summary>
    private static bool Start(Storyboard storyboard, FrameworkElement container)
    {
        try
        {
            // isControllable must be true, or the later storyboard.Stop(container) in Halt has
            // nothing to act on.
            storyboard.Begin(container, isControllable: true);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>A dot that expands and settles: scale out to <paramref name="peak"/>, then back to 1.</summary>
    public static bool Pulse(UIElement element, double peak, TimeSpan duration)
    {
        // The transform is left untouched when motion is off, so the element keeps its current
        // scale.
        if (!Enabled)
            return false;

        var scale = ScaleOf(element);
        var to = new DoubleAnimationUsingKeyFrames { Duration = duration };
        // The peak lands at 45% of the duration; with 400 ms the dot reaches peak at 180 ms and is
        // back at 1 by 400 ms.
        to.KeyFrames.Add(new EasingDoubleKeyFrame(peak, KeyTime.FromPercent(0.45), EaseOut));
        to.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromPercent(1), EaseOut));

        // The non-short-circuit & starts the Y axis even if X was refused, and reports true only
        // when both started.
        return Start(scale, ScaleTransform.ScaleXProperty, to) & Start(scale, ScaleTransform.ScaleYProperty, to);
    }

    /// <summary>The readiness ring's one job: enlarge and fade. No loop, no travelling arc, so it reads as confirmation.</summary>
    public static bool Ring(UIElement ring, double toScale, TimeSpan duration)
    {
        if (!Enabled)
            return false;

        var scale = ScaleOf(ring);
        var grow = new DoubleAnimation(1, toScale, duration) { EasingFunction = EaseOut };

        // The scale results are ignored, so the return value reflects only the fade.
        Start(scale, ScaleTransform.ScaleXProperty, grow);
        Start(scale, ScaleTransform.ScaleYProperty, grow);
        // Both timelines default to holding their end, so after it finishes the ring stays
        // enlarged at zero opacity until its properties are animated or stopped again.
        return Start(ring, UIElement.OpacityProperty, new DoubleAnimation(1, 0, duration) { EasingFunction = EaseOut });
    }

    /// <summary>From <paramref name="fromScale"/> with a top origin, so the element grows downward and fades in.</summary>
    public static bool Enter(UIElement element, double fromScale, TimeSpan duration)
    {
        if (!Enabled)
            return false;

        var scale = Own<ScaleTransform>(element);
        // Top-center origin keeps the top edge fixed while the scale grows, so the element unfolds
        // downward.
        element.RenderTransformOrigin = new(0.5, 0);
        var grow = new DoubleAnimation(fromScale, 1, duration) { EasingFunction = EaseOut, FillBehavior = FillBehavior.HoldEnd };

        Start(scale, ScaleTransform.ScaleXProperty, grow);
        Start(scale, ScaleTransform.ScaleYProperty, grow);
        return Start(element, UIElement.OpacityProperty, new DoubleAnimation(0, 1, duration) { EasingFunction = EaseOut, FillBehavior = FillBehavior.HoldEnd });
    }

    /// <summary>
    /// Slides the element up from <paramref name="fromY"/> and fades it in after <paramref name="delay"/>,
    /// so a staggered set reads as a settle. Both hold their end values.
    /// </summary>
    public static bool Rise(UIElement element, double fromY, TimeSpan delay, TimeSpan duration)
    {
        // Refuses any render transform other than none, an identity matrix or a translate, so an
        // existing scale or rotation is never replaced by the slide.
        if (!Enabled || element.RenderTransform is not (null or MatrixTransform { Matrix.IsIdentity: true } or TranslateTransform))
            return false;

        var slide = Own<TranslateTransform>(element);
        // Delay and duration share one timeline: with a 100 ms delay and 300 ms duration, hold is
        // 400 ms, the element waits at fromY until 100 ms and then eases to 0 by 400 ms.
        var hold = delay + duration;
        var travel = new DoubleAnimationUsingKeyFrames { Duration = hold, FillBehavior = FillBehavior.HoldEnd };
        // The discrete key at zero sets the start offset at once, so the element does not sit at
        // its resting place during the delay.
        travel.KeyFrames.Add(new DiscreteDoubleKeyFrame(fromY, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        travel.KeyFrames.Add(new DiscreteDoubleKeyFrame(fromY, KeyTime.FromTimeSpan(delay)));
        travel.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(hold), EaseOut));

        var fade = new DoubleAnimationUsingKeyFrames { Duration = hold, FillBehavior = FillBehavior.HoldEnd };
        // The fade keys mirror the slide keys, keeping the element invisible until the delay ends.
        fade.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        fade.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(delay)));
        fade.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(hold), EaseOut));

        Start(slide, TranslateTransform.YProperty, travel);
        return Start(element, UIElement.OpacityProperty, fade);
    }

    /// <summary>Eases the element's vertical offset to <paramref name="toY"/>.</summary>
    public static bool Lift(UIElement element, double toY, TimeSpan duration)
    {
        if (!Enabled || element.RenderTransform is not (null or MatrixTransform { Matrix.IsIdentity: true } or TranslateTransform))
            return false;

        // With no From value the animation starts at the current offset, so a lift that interrupts
        // another continues from where that one was.
        return Start(Own<TranslateTransform>(element), TranslateTransform.YProperty, new DoubleAnimation(toY, duration) { EasingFunction = EaseOut });
    }

    /// <summary>
    /// Goes through Animate, so it respects the motion switch and a frozen target yields false.
    /// </summary>
    public static bool FadeIn(UIElement element, TimeSpan duration) =>
        Animate(element, UIElement.OpacityProperty, new DoubleAnimation(0, 1, duration) { EasingFunction = EaseOut });

    public static bool SlideIn(UIElement element, double fromX, TimeSpan duration)
    {
        if (!Enabled)
            return false;

        Start(Own<TranslateTransform>(element), TranslateTransform.XProperty,
            new DoubleAnimation(fromX, 0, duration) { EasingFunction = EaseOut });
        // The fade runs at 80% of the slide without easing; a 500 ms slide fades in over 400 ms,
        // so the element is opaque before it stops moving.
        return Start(element, UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(duration.TotalMilliseconds * 0.8)));
    }

    /// <summary>Eases the arc from empty to <paramref name="fraction"/> of <paramref name="dash"/>; without motion it is set there at once.</summary>
    public static bool Fill(Shape arc, double dash, double fraction, TimeSpan duration)
    {
        // The offset left at the end is the unfilled share of the dash: with dash 100 and fraction
        // 0.3 it settles at 70. The clamp turns 1.4 into 1, giving 0 (full), and -0.2 into 0,
        // giving 100 (empty).
        var settle = dash * (1 - Math.Clamp(fraction, 0, 1));

        if (!Enabled)
        {
            // Any running fill is cleared first, because a local value set under an active
            // animation would not show.
            Start(arc, Shape.StrokeDashOffsetProperty, null);
            arc.StrokeDashOffset = settle;
            // Returns false even though the arc now shows the value, since no animation ran.
            return false;
        }

        return Start(arc, Shape.StrokeDashOffsetProperty,
            new DoubleAnimation(dash, settle, duration) { EasingFunction = EaseOut });
    }

    /// <summary>A drop shadow that blooms once and then fades out.</summary>
    public static bool Flash(UIElement element, Color color, TimeSpan begin, TimeSpan duration)
    {
        if (!Enabled)
            return false;

        // A fresh unfrozen shadow, which can be animated, replaces any earlier Effect on the
        // element; depth 0 makes it a glow around the element instead of an offset shadow.
        var shadow = new DropShadowEffect { ShadowDepth = 0, BlurRadius = 18, Color = color, Opacity = 0 };
        element.Effect = shadow;
        var bloom = new DoubleAnimationUsingKeyFrames { BeginTime = begin, Duration = duration };
        // Opacity rises linearly to full at 40% of the duration and falls back to 0; the base of 0
        // keeps the glow hidden before the BeginTime delay.
        bloom.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.4)));
        bloom.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));

        return Start(shadow, DropShadowEffect.OpacityProperty, bloom);
    }

    /// <summary>The element's own scale, reused so repeated calls do not stack a second transform under it; a shared one is replaced rather than animated.</summary>
    private static ScaleTransform ScaleOf(UIElement element)
    {
        // A frozen scale cannot be animated, so it is replaced rather than reused.
        if (element.RenderTransform is ScaleTransform { IsFrozen: false } scale)
            return scale;

        var created = new ScaleTransform(1, 1);
        // The center origin is set only when a new transform is installed; any other render
        // transform the element had is replaced.
        element.RenderTransformOrigin = new(0.5, 0.5);
        element.RenderTransform = created;
        return created;
    }

    private static IEasingFunction Frozen(CubicEase ease)
    {
        // Freezing makes the curve immutable, so one instance can be shared by every timeline that
        // uses it.
        ease.Freeze();
        return ease;
    }
}
