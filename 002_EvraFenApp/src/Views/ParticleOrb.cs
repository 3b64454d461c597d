/*
 * Draws an animated particle sphere by adding points into an int pixel buffer, copying that buffer
 * into a WriteableBitmap and drawing the bitmap stretched over a radial gradient glow. Seed builds
 * the per-point geometry, colours and star positions from a fixed-seed Random, so the layout
 * repeats for a given Count. Frames run only while the window is active and not minimised, the
 * element is visible and Motion.Enabled is true; Update starts or stops them through
 * Motion.Frames, and Redraw paints one still frame otherwise. Draw layers stars, sphere points and
 * rings, applying gather-in, cursor lean and click shock.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace EvraFen.App.Views;

/// <summary>
/// The hero's particle sphere.
///
/// A software-rasterized point cloud — no GPU, no shader. Each point adds its light to the pixel
/// under it, clamped per channel, so where points stack the colour runs to white.
/// </summary>
public sealed class ParticleOrb : FrameworkElement
{
    // ---- Dependency properties --------------------------------------

    public static readonly DependencyProperty CountProperty =
        DependencyProperty.Register(nameof(Count), typeof(int), typeof(ParticleOrb),
            new FrameworkPropertyMetadata(2400, (d, _) => ((ParticleOrb)d).Seed()));

    /// <summary>
    /// Stars, Rings, CenterX, Radius, Intensity and Gathering are read when a frame is drawn
    /// (CenterX and Radius also in OnRender), so a change shows on the next Draw; their metadata
    /// asks for no re-render.
    /// </summary>
    public static readonly DependencyProperty StarsProperty =
        DependencyProperty.Register(nameof(Stars), typeof(bool), typeof(ParticleOrb), new PropertyMetadata(false));

    public static readonly DependencyProperty RingsProperty =
        DependencyProperty.Register(nameof(Rings), typeof(bool), typeof(ParticleOrb), new PropertyMetadata(false));

    /// <summary>Where the sphere sits across the element. 0.5 is dead centre.</summary>
    public static readonly DependencyProperty CenterXProperty =
        DependencyProperty.Register(nameof(CenterX), typeof(double), typeof(ParticleOrb), new PropertyMetadata(0.5));

    /// <summary>Sphere radius as a fraction of the element's smaller side.</summary>
    public static readonly DependencyProperty RadiusProperty =
        DependencyProperty.Register(nameof(Radius), typeof(double), typeof(ParticleOrb), new PropertyMetadata(0.36));

    /// <summary>
    /// AffectsRender only re-runs OnRender on the existing bitmap; the new cap is applied when
    /// EnsureBitmap next runs inside Draw.
    /// </summary>
    public static readonly DependencyProperty MaxPixelsProperty =
        DependencyProperty.Register(nameof(MaxPixels), typeof(int), typeof(ParticleOrb),
            new FrameworkPropertyMetadata(720, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty IntensityProperty =
        DependencyProperty.Register(nameof(Intensity), typeof(double), typeof(ParticleOrb), new PropertyMetadata(1.0));

    /// <summary>
    /// The callback sets or clears the effect at once; it checks high contrast and Motion.Enabled
    /// only at the moment of the change.
    /// </summary>
    public static readonly DependencyProperty BloomProperty =
        DependencyProperty.Register(nameof(Bloom), typeof(bool), typeof(ParticleOrb), new PropertyMetadata(false,
            (d, e) => ((ParticleOrb)d).ApplyBloom((bool)e.NewValue)));

    /// <summary>
    /// When true, Draw moves each point in from far away over GatherSeconds, counted from the time
    /// recorded in OnLoaded.
    /// </summary>
    public static readonly DependencyProperty GatheringProperty =
        DependencyProperty.Register(nameof(Gathering), typeof(bool), typeof(ParticleOrb), new PropertyMetadata(false));

    public int Count
    {
        get => (int)GetValue(CountProperty);
        set => SetValue(CountProperty, value);
    }

    public bool Stars
    {
        get => (bool)GetValue(StarsProperty);
        set => SetValue(StarsProperty, value);
    }

    public bool Rings
    {
        get => (bool)GetValue(RingsProperty);
        set => SetValue(RingsProperty, value);
    }

    public double CenterX
    {
        get => (double)GetValue(CenterXProperty);
        set => SetValue(CenterXProperty, value);
    }

    public double Radius
    {
        get => (double)GetValue(RadiusProperty);
        set => SetValue(RadiusProperty, value);
    }

    public int MaxPixels
    {
        get => (int)GetValue(MaxPixelsProperty);
        set => SetValue(MaxPixelsProperty, value);
    }

    public double Intensity
    {
        get => (double)GetValue(IntensityProperty);
        set => SetValue(IntensityProperty, value);
    }

    public bool Bloom
    {
        get => (bool)GetValue(BloomProperty);
        set => SetValue(BloomProperty, value);
    }

    public bool Gathering
    {
        get => (bool)GetValue(GatheringProperty);
        set => SetValue(GatheringProperty, value);
    }

    // ---- State --------------------------------------------------------

    private const double FrameSeconds = 1.0 / 60;
    /// <summary>
    /// The camera sits on the z axis at this distance, and the scale is Camera / (Camera - z): a
    /// point at z = 1 draws at 3.2 / 2.2 ≈ 1.45 times size and one at z = -1 at 3.2 / 4.2 ≈ 0.76.
    /// </summary>
    private const double Camera = 3.2;
    /// <summary>
    /// Length of the gather-in in seconds. Draw also divides depth by it for brightness and
    /// multiplies ring speed by it.
    /// </summary>
    private const double GatherSeconds = 2.2;

    /// <summary>
    /// Static, so every instance reads the same clock; all times below are seconds on it.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    // Points on a Fibonacci sphere, so they spread evenly over the surface.
    private float[] _x = [];
    private float[] _y = [];
    private float[] _z = [];

    // The radius each point keeps. Per point, so the surface is lumpy rather than one smooth
    // sphere.
    private float[] _shell = [];

    // How far out each point begins while gathering — 2.5 to 6.5 radii.
    private float[] _far = [];

    // Where each point is in the gathering, 0 to 1 — higher arrives later.
    private float[] _phase = [];

    /// <summary>
    /// Packed 0xRRGGBB per point, blended from cyan to violet in Seed.
    /// </summary>
    private int[] _color = [];

    // Deep background: a few hundred points with no depth at all — fixed positions they never
    // leave, fading smoothly between lit and unlit.
    private float[] _starX = [];
    private float[] _starY = [];
    /// <summary>
    /// Per-star offset in radians, so the stars twinkle out of step with one another.
    /// </summary>
    private float[] _starPhase = [];

    // Pre-packed 0xRRGGBB so the inner loop does no colour work.
    private int _ringA;     // cyan
    private int _ringB;     // accent
    private int _star;      // the secondary text colour
    private int _hot;       // the bright text colour, for peaks
    /// <summary>
    /// One int per bitmap pixel, row by row, packed 0xAARRGGBB; stored little-endian, this gives
    /// the B, G, R, A byte order of Pbgra32.
    /// </summary>
    private int[] _buffer = [];

    private WriteableBitmap? _bitmap;
    /// <summary>
    /// Bitmap size in pixels, which can be smaller than the element's device size.
    /// </summary>
    private int _width, _height;
    /// <summary>
    /// -1 so the first tick always draws.
    /// </summary>
    private double _lastFrame = -1;
    /// <summary>
    /// -10 puts the shock 10 s in the past until Shock is called, beyond the 1.6 s and 0.8 s
    /// windows Draw checks, so no shock shows.
    /// </summary>
    private double _shockAt = -10;
    /// <summary>
    /// Stays -1 until Loaded; while it is negative Draw treats the sphere as fully gathered.
    /// </summary>
    private double _bornAt = -1;
    /// <summary>
    /// Eased lean in radians, carried from frame to frame.
    /// </summary>
    private double _leanX, _leanY;
    private Window? _window;
    /// <summary>
    /// Holds the last result of Motion.Frames, so Update can tell whether anything changed.
    /// </summary>
    private bool _running;

    public ParticleOrb()
    {
        Focusable = false;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // A new size makes EnsureBitmap build a bitmap to match and draw a frame into it.
        SizeChanged += (_, _) => Redraw();
        // Visibility is one of the conditions Update checks to run frames.
        IsVisibleChanged += (_, _) => Update();

        Seed();
    }

    /// <summary>
    /// Fan a shock from a point on the element — brightness plus a brief radial shove.
    /// <paramref name="at"/> is in element coordinates.
    /// </summary>
    public void Shock(Point at)
    {
        // Only records the shock; Draw plays it out from the time and point stored here.
        _shockAt = Clock.Elapsed.TotalSeconds;
        _shockPoint = at;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        Shock(e.GetPosition(this));
    }

    /// <summary>
    /// In element coordinates; Draw scales it into bitmap pixels.
    /// </summary>
    private Point _shockPoint;

    // ---- Rendering ----------------------------------------------------

    /// <summary>
    /// The glow behind the sphere, then the rasterized point cloud stretched over the element.
    /// </summary>
    protected override void OnRender(DrawingContext drawingContext)
    {
        // The glow is drawn first so the bitmap lies over it. Its radius is 1.05 times the
        // sphere's: an 800 × 600 element with Radius 0.36 gives 600 × 0.36 × 1.05 = 226.8.
        if (_core is not null && ActualWidth > 0)
        {
            var at = new Point(ActualWidth * CenterX, ActualHeight * 0.5);
            double r = Math.Min(ActualWidth, ActualHeight) * Radius * 1.05;
            drawingContext.DrawEllipse(_core, null, at, r, r);
        }

        // Rect(RenderSize) stretches the bitmap over the whole element whatever its pixel size.
        if (_bitmap is not null)
            drawingContext.DrawImage(_bitmap, new Rect(RenderSize));
    }

    // ---- Frame loop ---------------------------------------------------

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The window is kept so OnUnloaded can detach from the same one.
        _window = Window.GetWindow(this);
        if (_window is not null)
        {
            _window.Activated += OnWindowChanged;
            _window.Deactivated += OnWindowChanged;
            _window.StateChanged += OnWindowChanged;
        }

        // A handler left on a static event keeps this element reachable, so OnUnloaded removes it.
        Motion.StaticPropertyChanged += OnMotionChanged;
        // Set on every Loaded, so the gather-in plays again each time the element is loaded.
        _bornAt = Clock.Elapsed.TotalSeconds;

        Redraw();
        Update();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_window is not null)
        {
            _window.Activated -= OnWindowChanged;
            _window.Deactivated -= OnWindowChanged;
            _window.StateChanged -= OnWindowChanged;
            _window = null;
        }

        Motion.StaticPropertyChanged -= OnMotionChanged;
        // With _window cleared, Update's condition is false and frames stop.
        Update();
    }

    private void OnWindowChanged(object? sender, EventArgs e) => Update();
    private void OnMotionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Update();

    private void Update()
    {
        bool want = _window is { IsActive: true, WindowState: not WindowState.Minimized }
                 && IsVisible && Motion.Enabled;

        if (want == _running) return;

        // _running takes Motion.Frames' result, so when it is false, whether frames were stopped
        // or could not start, a still frame is drawn.
        if ((_running = Motion.Frames(OnFrame, want)) == false)
            Redraw();   // one settled frame when motion is withdrawn, so the sphere does not freeze mid-gather
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        // A little slack under one 60 Hz frame, so a tick that comes slightly early is not skipped.
        double now = Clock.Elapsed.TotalSeconds;
        // Ticks closer than this to the last drawn frame are dropped, which holds drawing to at
        // most about 68 frames per second (1 / 0.01467).
        if (now - _lastFrame < 0.014666666666666666) return;
        _lastFrame = now;

        Draw(now);
    }

    private void Redraw()
    {
        if (SystemParameters.HighContrast || ActualWidth < 2 || ActualHeight < 2) return;
        // While frames run it uses the live clock; otherwise it draws at t = 4, or at the end of
        // the gather-in if that comes later.
        Draw(_running ? Clock.Elapsed.TotalSeconds : Math.Max(4, _bornAt + GatherSeconds));
    }

    private void ApplyBloom(bool on)
    {
        // Bloom is a soft glow round the points.
        if (!on || SystemParameters.HighContrast || !Motion.Enabled)
        {
            Effect = null;
            return;
        }

        // With ShadowDepth 0 the shadow is not offset, so the blur spreads evenly around every lit
        // pixel.
        var effect = new DropShadowEffect
        {
            ShadowDepth = 0,
            BlurRadius = 14,
            Opacity = 0.95,
            Color = ColorOf("Color.Brand.Cyan", Color.FromRgb(63, 224, 240)),
        };
        effect.Freeze();
        Effect = effect;
    }

    // ---- Seed ---------------------------------------------------------

    private void Seed()
    {
        // Fewer than 16 points, including zero or negative counts, becomes 16.
        int n = Math.Max(16, Count);
        // The fixed seed and the fixed order of NextDouble calls below give the same shells,
        // distances, phases, hues and stars on every reseed; changing that order changes the
        // layout.
        var random = new Random(7);
        var cyan = ColorOf("Color.Brand.Cyan", Color.FromRgb(63, 224, 240));
        var violet = ColorOf("Color.Brand.Violet", Color.FromRgb(138, 77, 255));
        // Without an accent resource the second ring is cyan too.
        var sky = ColorOf("Color.Brand.Accent", cyan);
        var gray = ColorOf("Color.Text.Secondary", Colors.White);
        var hot = ColorOf("Color.Text.Bright", Colors.White);

        _x = new float[n];
        _y = new float[n];
        _z = new float[n];
        _shell = new float[n];
        _far = new float[n];
        _phase = new float[n];
        _color = new int[n];

        _ringA = Pack(cyan.R, cyan.G, cyan.B);
        _ringB = Pack(sky.R, sky.G, sky.B);
        _star = Pack(gray.R, gray.G, gray.B);
        _hot = Pack(hot.R, hot.G, hot.B);

        // The golden angle, π(3 − √5) ≈ 2.4 rad, which each point turns past the one before.
        double goldenAngle = Math.PI * (3 - Math.Sqrt(5));

        for (int i = 0; i < n; i++)
        {
            // Heights step evenly from near 1 to near -1: with n = 16, the first y is 0.9375 and
            // the last -0.9375.
            double y = 1 - 2 * (i + 0.5) / n;
            // The radius of the circle at this height, so the point lands on the unit sphere.
            double ring = Math.Sqrt(1 - y * y);
            double a = goldenAngle * i;

            _x[i] = (float)(Math.Cos(a) * ring);
            _y[i] = (float)y;
            _z[i] = (float)(Math.Sin(a) * ring);

            // The radius this point keeps — stored rather than random per frame, so the
            // surface is stable.
            _shell[i] = (float)(0.88 + random.NextDouble() * 0.24);

            // 2.5 to 6.5 radii out at the start of the gathering.
            _far[i] = (float)(2.5 + random.NextDouble() * 4);

            // A stable order, so the arrival is a shell assembling rather than noise.
            _phase[i] = (float)random.NextDouble();

            // Cyan at the top, violet at the bottom, with a touch of per-point noise in the hue.
            double t = Math.Clamp((1 - y) / 2 + (random.NextDouble() - 0.5) * 0.3, 0, 1);
            // Lerp truncates each channel; t = 0 gives pure cyan and t = 1 pure violet.
            _color[i] = Pack(
                Lerp(cyan.R, violet.R, t),
                Lerp(cyan.G, violet.G, t),
                Lerp(cyan.B, violet.B, t));
        }

        // Single pixels, so a few are enough.
        const int stars = 180;
        // Stars hold only fractions of the bitmap size, so they keep their relative places when it
        // is resized.
        _starX = new float[stars];
        _starY = new float[stars];
        _starPhase = new float[stars];

        for (int i = 0; i < stars; i++)
        {
            _starX[i] = (float)random.NextDouble();
            _starY[i] = (float)random.NextDouble();
            _starPhase[i] = (float)(random.NextDouble() * Math.PI * 2);
        }

        // A new brush is built on each Seed: violet at alpha 150 in the middle, 60 halfway out, 0
        // at the edge.
        _core = new RadialGradientBrush();
        _core.GradientStops.Add(new GradientStop(Color.FromArgb(150, violet.R, violet.G, violet.B), 0));
        _core.GradientStops.Add(new GradientStop(Color.FromArgb(60, violet.R, violet.G, violet.B), 0.5));
        _core.GradientStops.Add(new GradientStop(Color.FromArgb(0, violet.R, violet.G, violet.B), 1));
    }

    // ---- Draw ---------------------------------------------------------

    // The sphere's behind-glow — a WPF gradient, not pixels, so it stays smooth while the point
    // cloud over it is rasterized. Its opacity pulses with the frame.
    private RadialGradientBrush? _core;

    private void Draw(double t)
    {
        // With no usable bitmap (high contrast or an element under 2 pixels), nothing is drawn and
        // the old bitmap stays.
        if (!EnsureBitmap()) return;

        int width = _width, height = _height;
        // Cleared each frame, because Plot only adds light; without this every frame would stack
        // on the last.
        Array.Clear(_buffer);

        // Shock and cursor positions are held in element space and converted here to bitmap
        // pixels.
        double scale = _width / Math.Max(1.0, ActualWidth);
        // scale above turns element units into bitmap pixels: an 800-wide element with a 720-wide
        // bitmap gives 0.9.
        double cx = width * CenterX;
        double cy = height * 0.5;
        // Sphere radius in bitmap pixels: 720 × 540 with Radius 0.36 gives 540 × 0.36 = 194.4.
        double scaleMetric = Math.Min(width, height) * Radius;
        double intensity = Intensity;

        // ---- Deep background: the star field, kept FLAT --------------
        // No depth and no tilt; each star only fades.
        if (Stars)
        {
            for (int i = 0; i < _starX.Length; i++)
            {
                // Brightness swings from 0 to 0.44, so each star goes fully dark at the bottom of
                // its wave.
                double wave = 0.22 + 0.22 * Math.Sin(t * 1.3 + _starPhase[i]);
                Plot((int)(_starX[i] * width), (int)(_starY[i] * height), _star, wave);
            }
        }

        // ---- Gather envelope -----------------------------------------
        double sphereIn = Gathering && _bornAt >= 0
            ? Math.Clamp((t - _bornAt) / GatherSeconds, 0, 1) : 1;

        // ---- Shock envelopes -----------------------------------------
        double since = t - _shockAt;
        // A damped wobble, 0.22 × e^(−3s) × sin(13s), zero after 1.6 s. At s = 0.1 it is about
        // 0.22 × 0.741 × 0.964 ≈ 0.157; it swells the shells and lifts the glow.
        double wave_ = since >= 0 && since < 1.6 ? 0.22 * Math.Exp(-since * 3) * Math.Sin(since * 13) : 0;
        // Falls in a straight line from 1 to 0 over 0.8 s: at 0.4 s it is 0.5.
        double ripple = since >= 0 && since < 0.8 ? 1 - since / 0.8 : 0;

        var shockPx = new Point(_shockPoint.X * scale, _shockPoint.Y * scale);
        // NaN marks that there is no cursor, and the cursor Push is skipped on it.
        var cursor = new Point(double.NaN, double.NaN);

        // ---- Cursor lean ---------------------------------------------
        // The sphere leans toward the cursor, and eases there rather than snapping.
        double leanTarget = 0, leanTargetY = 0;
        // With the mouse outside the window the targets stay 0, so the lean eases back to rest.
        if (_window is { IsMouseOver: true })
        {
            var pos = Mouse.GetPosition(this);
            cursor = new Point(pos.X * scale, pos.Y * scale);
            // The offset is a fraction of the bitmap size, capped at ±0.5: a cursor at the right
            // edge of a 720-wide bitmap centred at 360 gives 0.5 × 0.9 = 0.45 rad; vertical lean
            // tops out at 0.35 rad.
            leanTarget = Math.Clamp((cursor.X - cx) / Math.Max(1, width), -0.5, 0.5) * 0.9;
            leanTargetY = Math.Clamp((cursor.Y - cy) / Math.Max(1, height), -0.5, 0.5) * 0.7;
        }
        // Moves 6% of the remaining gap each drawn frame, so after 60 frames it is about 97.6% of
        // the way (1 − 0.94^60); the rate follows frames, not seconds.
        _leanX += (leanTarget - _leanX) * 0.06;
        _leanY += (leanTargetY - _leanY) * 0.06;

        // How far the cursor and a shock reach into the cloud.
        double reach = scaleMetric * 0.45;

        // ---- Sphere points -------------------------------------------
        double cosR = Math.Cos(0.38 + _leanY), sinR = Math.Sin(0.38 + _leanY);   // tilt about X

        // Before the shock boost the glow pulses between 0.3 and 0.8; multiplying by sphereIn
        // fades it in with the gather.
        if (_core is not null)
            _core.Opacity = Math.Clamp((0.55 + 0.25 * Math.Sin(t * 1.4) + wave_ * 2) * sphereIn, 0, 1);

        for (int i = 0; i < _x.Length; i++)
        {
            double px = _x[i], py = _y[i], pz = _z[i];

            // Slow yaw (about Y), faster toward the equator, plus the cursor lean.
            double asYaw = t * (0.12 + 0.16 * (1 - Math.Abs(py))) + _leanX;
            // Points at the equator turn at 0.28 rad/s and those at the poles at 0.12 rad/s, so
            // the bands slide past each other.
            double cosA = Math.Cos(asYaw), sinA = Math.Sin(asYaw);
            double dx = px * cosA + pz * sinA;
            double dz = -px * sinA + pz * cosA;

            // Organic turbulence along a low-frequency noise surface, plus the shock wave.
            double noise = Math.Sin(px * 3.1 + t * 0.8) * Math.Sin(py * 2.6 - t * 0.6) * Math.Sin(pz * 2.9 + t * 0.5);
            // Noise moves the radius by up to 12%, and the shock wobble by up to 22% more.
            double shell = _shell[i] * (1 + 0.12 * noise + wave_);

            // While the sphere has not arrived, each point begins out at its own distance and
            // comes in on an ease-out, staggered by its own phase so it is a shell converging,
            // not a curtain.
            if (sphereIn < 1)
            {
                // sphereIn runs from 0 to 1 over GatherSeconds after _bornAt. A point with phase 0
                // reaches u = 1 at sphereIn ≈ 0.714, and one with phase 1 only at sphereIn = 1, so
                // all are in place by the end. At sphereIn 0.5 and phase 0.25, u = 0.6 and eased =
                // 0.936.
                double u = Math.Clamp(sphereIn * 1.4 - _phase[i] * 0.4, 0, 1);
                double eased = 1 - Math.Pow(1 - u, 3);
                // The radius factor goes from _far at eased 0 to 1 at eased 1: with _far = 4 and
                // eased = 0.936, 4 − 3 × 0.936 ≈ 1.19.
                shell *= _far[i] + (1 - _far[i]) * eased;
            }

            // Depth: the camera sits at z = Camera.
            double worldX = dx * shell, worldY = py * shell, worldZ = dz * shell;

            // Tilts about X by 0.38 rad plus the vertical lean, after the yaw above.
            double y2 = worldY * cosR - worldZ * sinR;
            double z2 = worldY * sinR + worldZ * cosR;

            // The denominator is floored at 0.4, so far-out gathering points near the camera's z
            // never divide by zero or flip; they grow by at most 3.2 / 0.4 = 8 times.
            double perspective = Camera / Math.Max(0.4, Camera - z2);
            double sx = cx + worldX * scaleMetric * perspective;
            // Screen y grows downward, so height is subtracted.
            double syv = cy - y2 * scaleMetric * perspective;

            // Drifting highlights across the surface, and a brighter upper cap.
            double spec = Math.Sin(px * 2.3 + t * 0.7 + Math.Sin(pz * 3 + t * 0.4)) * Math.Sin(py * 3.7 - t * 0.5);
            double above = Math.Max(0, spec);
            // arc runs from 0.35 to 1.9: highlight peaks add up to 1.3, and points above y = 0.25
            // on the unrotated sphere add 0.25.
            double arc = 0.35 + 1.3 * above * above + (py > 0.25 ? 0.25 : 0);

            // Nearer points are brighter.
            double brightness = (0.22 + 0.5 * Math.Clamp((z2 + 1.1) / GatherSeconds, 0, 1)) * arc * intensity;
            // Depth adds 0.5 × (z2 + 1.1) / 2.2, clamped: z2 = 1 gives 0.22 + 0.48 = 0.70 and z2 =
            // -1.1 gives 0.22. At sphereIn = 0 the gather dimming leaves 40%.
            if (sphereIn < 1)   // dimmer while it is still gathering, so arrival is legible rather than ignorable
                brightness *= 0.4 + 0.6 * sphereIn;

            // The cursor: pushed away radially, falling off over a soft field.
            if (!double.IsNaN(cursor.X))
                (sx, syv, brightness) = Push(sx, syv, brightness, cursor, reach, 0.5);

            // Shock ripples outward, larger and softer.
            if (ripple > 0)
                (sx, syv, brightness) = Push(sx, syv, brightness, shockPx, reach * 1.6, ripple * 1.2);

            // Points near a highlight peak take the bright colour instead of their own hue.
            int rgb = above > 0.85 ? _hot : _color[i];
            // Plot drops anything outside the bitmap, so pushed or far-out points need no check
            // here.
            Plot((int)sx, (int)syv, rgb, brightness);

            // A slightly larger core on the bright peaks — only where the sphere is large
            // enough for the extra pixel to read.
            if (brightness > 0.7 && scaleMetric > 60)
            {
                // Right and lower neighbours at 35%, so bright points read as two or three pixels.
                Plot((int)sx + 1, (int)syv, rgb, brightness * 0.35);
                Plot((int)sx, (int)syv + 1, rgb, brightness * 0.35);
            }
        }

        // Drawn after the sphere, so the rings add on top of it; sphereIn fades them in with the
        // gather.
        if (Rings)
        {
            // Two tilt planes, counter-rotating.
            DrawRing(t, cx, cy, scaleMetric * 1.32, 1.18, speed: 0.35, yaw: 0.5, _ringA, sphereIn);
            // Radii of 1.32 and 1.5 sphere radii; opposite signs of speed send the two balls round
            // in opposite directions.
            DrawRing(t, cx, cy, scaleMetric * 1.50, 1.32, speed: -0.22, yaw: -0.35, _ringB, sphereIn);
        }

        // The whole buffer is copied every frame; the stride is width × 4 bytes.
        _bitmap!.WritePixels(new Int32Rect(0, 0, width, height), _buffer, width * 4, 0);
    }

    private void DrawRing(double t, double cx, double cy, double radius, double tilt,
        double speed, double yaw, int rgb, double gather)
    {
        // Roughly one sample per pixel of circumference, within bounds.
        int segments = (int)Math.Clamp(radius * 6, 240, 2200);

        // segments above is six per pixel of radius, held between 240 and 2200: radius 256 gives
        // 1536, radius 30 gives 240.
        double cosTilt = Math.Cos(tilt), sinTilt = Math.Sin(tilt);
        // The rings turn with the horizontal lean as well as their own yaw.
        double cosYaw = Math.Cos(yaw + _leanX), sinYaw = Math.Sin(yaw + _leanX);

        // Where the bright ball travelling round the ring is.
        double ballAsSeen = t * speed * GatherSeconds % (Math.PI * 2);

        // Large rings get a second pixel so the stroke keeps its weight.
        bool isVoiceRing = radius > 80;

        for (int i = 0; i < segments; i++)
        {
            double asSeen = i * (Math.PI * 2) / segments;
            // A point on a unit circle; the tilt then splits its rise into a screen-vertical part
            // (out_) and a depth part.
            double runs = Math.Cos(asSeen);
            double rise = Math.Sin(asSeen);

            double out_ = -rise * sinTilt;
            rise *= cosTilt;

            // Turning by yaw makes x the screen-horizontal offset and y the depth, which sets
            // perspective and the dimmer back half.
            double x = runs * cosYaw + rise * sinYaw;
            double y = -runs * sinYaw + rise * cosYaw;

            // Depth is scaled by 0.6, so the ring's scale stays between 3.2 / 3.8 ≈ 0.84 and 3.2 /
            // 2.6 ≈ 1.23.
            double perspective = Camera / (Camera - y * 0.6);

            // The half of the ring behind the sphere is dimmer.
            double back = y < 0 ? 0.45 : 1;

            // Angle between this sample and the ball, from 0 to π. The ball moves at speed × 2.2
            // rad/s, about 8.2 s a lap at 0.35; IEEERemainder also handles the negative angle from
            // a negative speed.
            double phase = Math.Abs(Math.IEEERemainder(asSeen - ballAsSeen, Math.PI * 2));
            // 1.6 at the ball, falling quadratically to 0 at 0.9 rad: at 0.45 rad it is 0.4.
            double ball = phase < 0.9 ? Math.Pow(1 - phase / 0.9, 2) * 1.6 : 0;
            // back (0.45 behind, 1 in front) and the gather fade both scale the ring.
            double bright = (0.28 + ball) * back * gather;

            int dotX = (int)(cx + x * radius * perspective);
            int dotY = (int)(cy - out_ * radius * perspective);
            Plot(dotX, dotY, ball > 0.5 ? _hot : rgb, bright);

            // Only rings over 80 bitmap pixels in radius get the extra pixel below.
            if (isVoiceRing)
                Plot(dotX, dotY + 1, rgb, bright * 0.6);
        }
    }

    /// <summary>
    /// Pushes a point away from an origin, falling off to zero at <paramref name="reach"/> and
    /// brightening toward it. Quadratic falloff gives a wide soft field rather than a hard edge
    /// at the reach.
    /// </summary>
    private static (double x, double y, double light) Push(double x, double y, double light,
        Point from, double reach, double strength)
    {
        double dx = x - from.X, dy = y - from.Y;
        double distance = Math.Sqrt(dx * dx + dy * dy);
        // Points outside the reach, or almost on the origin where the direction cannot be found,
        // are returned as they are.
        if (distance >= reach || distance < 0.001) return (x, y, light);

        double diff = 1 - distance / reach;
        // reach is 0.45 sphere radii for the cursor and 1.6 times that for a shock. With reach
        // 87.5, a point 43.75 away and strength 0.5: diff = 0.5, pull = 0.25 × 87.5 × 0.5 ≈ 10.9
        // pixels outward, and light rises by 0.7 × 0.5 × 0.5 = 0.175.
        double pull = diff * diff * reach * strength;
        return (x + dx / distance * pull,
                y + dy / distance * pull,
                light + 0.7 * diff * Math.Min(1, strength));
    }

    private void Plot(int x, int y, int rgb, double light)
    {
        // The unsigned casts turn negative coordinates into large values, so one compare per axis
        // rejects both sides.
        if ((uint)x >= (uint)_width || (uint)y >= (uint)_height || light <= 0) return;

        int index = y * _width + x;
        int bg = _buffer[index];

        // Light adds per channel and stops at 255: a channel at 200 plus 100 × 0.8 gives 255, not
        // 280.
        int r = Math.Min(255, ((bg >> 16) & 255) + (int)(((rgb >> 16) & 255) * light));
        int g = Math.Min(255, ((bg >> 8) & 255) + (int)(((rgb >> 8) & 255) * light));
        int b = Math.Min(255, (bg & 255) + (int)((rgb & 255) * light));
        // Alpha equal to the largest channel keeps every channel at or below alpha, as
        // premultiplied pixels need, and leaves unlit pixels fully transparent.
        int a = Math.Max(r, Math.Max(g, b));          // premultiplied alpha = the brightest channel

        _buffer[index] = (a << 24) | (r << 16) | (g << 8) | b;
    }

    private bool EnsureBitmap()
    {
        if (SystemParameters.HighContrast || ActualWidth < 2 || ActualHeight < 2) return false;

        // Device pixels, capped at MaxPixels on the longer side; WPF stretches the bitmap over
        // the element.
        double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        // Only the longer side is capped: a 1000 × 500 element at DPI scale 1.5 is 1500 × 750
        // device pixels, scale = 720 / 1500 = 0.48, giving a 720 × 360 bitmap; smaller elements
        // keep scale 1.
        double scale = Math.Min(1, MaxPixels / Math.Max(ActualWidth * dpi, ActualHeight * dpi));
        int width = Math.Max(2, (int)(ActualWidth * dpi * scale));
        int height = Math.Max(2, (int)(ActualHeight * dpi * scale));

        // The bitmap and buffer are rebuilt only when the pixel size changes, and together, so
        // they always match.
        if (_bitmap is null || width != _width || height != _height)
        {
            _width = width;
            _height = height;
            _bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);
            _buffer = new int[width * height];
            // Linear scaling smooths the bitmap when it is stretched over the element.
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.Linear);

            // OnRender has to run again to draw the new bitmap object.
            InvalidateVisual();
        }

        return true;
    }

    private Color ColorOf(string key, Color fallback)
    {
        object? found = TryFindResource(key);
        // A missing key or a resource of another type gives the fallback.
        return found is Color color ? color : fallback;
    }

    /// <summary>
    /// The result is truncated toward zero; with t in 0 to 1 it stays between the two bytes.
    /// </summary>
    private static int Lerp(byte from, byte to, double t) => (int)(from + (to - from) * t);
    /// <summary>
    /// No alpha here; Plot adds alpha when it writes a pixel.
    /// </summary>
    private static int Pack(int r, int g, int b) => (r << 16) | (g << 8) | b;
}
