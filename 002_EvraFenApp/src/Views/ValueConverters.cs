/*
 * Binding converters for the views: each turns a bound value (a tone, a resource key, a score, a
 * presence check, a flag, an icon path or a text) into a brush, a resource, a visibility, a
 * tooltip, an image or upper-cased text. Resource lookups go through the running application's
 * resources, with a fixed fallback when there is no application or no matching key, so a missing
 * theme entry degrades instead of throwing. None converts back: every ConvertBack throws, so the
 * bindings that use them must be one-way. GameImageConverter alone keeps state, a process-wide
 * cache of decoded images keyed by path.
 */
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using EvraFen.App.ViewModels;

namespace EvraFen.App.Views;

/// <summary>
/// Maps a verdict tone to its resource so a dot or a headline reads in its own colour.
/// </summary>
public sealed class ToneToBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Faint and Accent get their own brushes here, unlike in the background converter; a tone
        // outside the listed ones and any non-Tone value, null included, share the muted text
        // brush.
        var key = value is Tone tone ? tone switch
        {
            Tone.Success => "Brush.State.Success",
            Tone.Warning => "Brush.State.Warning",
            Tone.Error => "Brush.State.Error",
            Tone.Info => "Brush.State.Info",
            Tone.Faint => "Brush.Text.Faint",
            Tone.Accent => "Brush.Brand.Accent",
            _ => "Brush.Text.Muted",
        } : "Brush.Text.Muted";

        // With no running application, a key the resources lack, or a resource that is not a
        // Brush, the gray brush is returned, so the result is never null.
        return Application.Current?.TryFindResource(key) as Brush ?? Brushes.Gray;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Looks up the application resource whose key is the bound text.</summary>
public sealed class ResourceKeyConverter : IValueConverter
{
    /// <summary>
    /// One shared instance is enough because the converter holds no state.
    /// </summary>
    public static ResourceKeyConverter Instance { get; } = new();

    /// <summary>
    /// Null when the value is not text, when there is no application, or when no resource has that
    /// key.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string key ? Application.Current?.TryFindResource(key) : null;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Maps a health score to a brush: the error→warning→success ramp for bars, or the brand gradient for the ring.</summary>
public sealed class ScoreToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Without a score, or under high contrast, the ring asking by name keeps the brand gradient and anything
        // else is left to its own paint.
        if (value is not int || SystemParameters.HighContrast)
        {
            // Only the exact parameter text "Ring" gets the gradient; UnsetValue tells the binding
            // to use its fallback value or the property's default.
            return parameter is string ask && ask == "Ring"
                ? Application.Current?.TryFindResource("Brush.Brand.Gradient") ?? DependencyProperty.UnsetValue
                : DependencyProperty.UnsetValue;
        }

        // Each end of the ramp comes from the theme when it defines a Color under that key,
        // otherwise from the literal passed beside it.
        var error = Token("Color.State.Error", Color.FromRgb(0xE5, 0x53, 0x4B));
        var warning = Token("Color.State.Warning", Color.FromRgb(0xF6, 0x92, 0x2E));
        var success = Token("Color.State.Success", Color.FromRgb(0x57, 0xBC, 0x80));

        // Scores outside 0..100 are pinned to the ends: 150 paints like 100, and -5 like 0.
        var percent = Math.Clamp((int)value, 0, 100);
        var t = percent / 100d;
        // The ramp has two halves meeting at warning: 25 gives t 0.25, so Mix(error, warning,
        // 0.5), halfway between those two; 75 gives t 0.75, so Mix(warning, success, 0.5).
        var color = t < 0.5
            ? Mix(error, warning, t * 2)
            : Mix(warning, success, (t - 0.5) * 2);

        var brush = new SolidColorBrush(color);
        // Frozen, so the brush is read-only from here on and can be shared without change
        // tracking.
        brush.Freeze();
        return brush;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    private static Color Token(string key, Color fallback) =>
        Application.Current?.TryFindResource(key) is Color color ? color : fallback;

    /// <summary>
    /// A linear blend per channel, rounded: a channel going from 0 toward 200 at t 0.25 gives 0 +
    /// 200 × 0.25 = 50; both callers keep t within 0..1, so every result fits in a byte.
    /// </summary>
    private static Color Mix(Color a, Color b, double t) => Color.FromRgb(
        (byte)Math.Round(a.R + ((b.R - a.R) * t)),
        (byte)Math.Round(a.G + ((b.G - a.G) * t)),
        (byte)Math.Round(a.B + ((b.B - a.B) * t)));
}

/// <summary>Collapses an element when its bound value is absent: null, empty text, an empty collection, or zero.</summary>
public sealed class PresenceToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        bool present;
        // Cases are tried top to bottom, so text is caught before the collection cases, and
        // ICollection comes before IEnumerable so that a counted collection is never enumerated.
        switch (value)
        {
            case null:
                present = false;
                break;
            case bool b:
                present = b;
                break;
            case string s:
                present = s.Length > 0;
                break;
            // Only int is counted: zero and negatives are absent, while a long, a double or any
            // other numeric type falls through to the default case and counts as present.
            case int i:
                present = i > 0;
                break;
            case ICollection c:
                present = c.Count > 0;
                break;
            // Any() stops at the first item, so a lazy sequence is only started, not walked in
            // full.
            case IEnumerable e:
                present = e.Cast<object>().Any();
                break;
            default:
                // An unresolved binding counts as absent; any other value is present.
                present = value != DependencyProperty.UnsetValue;
                break;
        }

        // Only the exact text "Invert" flips the result, for an element that should show when the
        // value is absent.
        var invert = parameter is string p && p == "Invert";

        return (invert ? !present : present) ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Explains the done badge, and carries nothing the rest of the time.</summary>
public sealed class DoneTooltipConverter : IValueConverter
{
    /// <summary>
    /// Null, meaning no tooltip, whenever the value is false, null or not a bool.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? Localization.UiText.Get("Card.DoneTip") : null;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Turns a game's icon path into a decoded image, cached by path so each game's icon is read once.</summary>
public sealed class GameImageConverter : IValueConverter
{
    /// <summary>
    /// Keyed case-insensitively, so one path in different casings shares an entry; null results are
    /// stored too, so a missing or unreadable file is not retried for the rest of the process.
    /// </summary>
    private static readonly Dictionary<string, ImageSource?> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string path ? Load(path) : null;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    public static ImageSource? Load(string path)
    {
        if (Cache.TryGetValue(path, out var cached))
            return cached;

        ImageSource? image = null;

        try
        {
            if (File.Exists(path))
            {
                // The extension picks the reader: an executable gives its associated icon, an icon
                // file gives its widest frame, and anything else is decoded as a picture.
                image = Path.GetExtension(path).ToLowerInvariant() switch
                {
                    ".exe" => ExecutableIcon(path),
                    ".ico" => BitmapDecoder.Create(new Uri(path), BitmapCreateOptions.None, BitmapCacheOption.OnLoad)
                        .Frames
                        .OrderByDescending(f => f.PixelWidth)
                        .FirstOrDefault(),
                    _ => Picture(path),
                };
                // A frozen image is read-only and usable from any thread; a result that cannot
                // freeze is cached as it is.
                if (image?.CanFreeze == true)
                    image.Freeze();
            }
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or
            UnauthorizedAccessException or ArgumentException or InvalidOperationException
            or System.Runtime.InteropServices.COMException)
        {
            // The listed file and decoding failures give no image instead of an exception inside
            // the binding; any other exception type propagates.
            image = null;
        }

        // Stored after both success and failure, so the next call for this path returns from the
        // cache.
        Cache[path] = image;
        return image;
    }

    private static ImageSource Picture(string path)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri(path);
        // Decoded at 320 pixels wide, with the height following the aspect ratio, so a large
        // picture is not held in memory at full size.
        image.DecodePixelWidth = 320;
        // OnLoad reads the whole file during EndInit, so the file is not left open afterwards.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        image.EndInit();
        return image;
    }

    private static ImageSource? ExecutableIcon(string path)
    {
        // The System.Drawing icon is re-encoded as PNG in memory because WPF image sources cannot
        // use it directly.
        using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
        if (icon is null)
            return null;

        using var bitmap = icon.ToBitmap();
        using var memory = new MemoryStream();
        bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
        // Rewound so the decoder starts at the first byte; OnLoad decodes immediately, before the
        // using declarations dispose the stream.
        memory.Position = 0;
        return BitmapFrame.Create(memory, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
    }
}

/// <summary>
/// The tinted fill behind a tone; a tone without its own pair falls back to the active background.
/// </summary>
public sealed class ToneToBackgroundConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Faint has no tinted pair and shares the active background with unknown tones and
        // non-Tone values; Accent maps to the deep brand brush.
        var key = value is Tone tone ? tone switch
        {
            Tone.Success => "Brush.State.SuccessBg",
            Tone.Warning => "Brush.State.WarningBg",
            Tone.Error => "Brush.State.ErrorBg",
            Tone.Info => "Brush.State.InfoBg",
            Tone.Accent => "Brush.Brand.Deep",
            _ => "Brush.Bg.Active",
        } : "Brush.Bg.Active";

        // Transparent is the last resort, so a missing resource leaves the element unfilled and
        // the result is never null.
        return Application.Current?.TryFindResource(key) as Brush ?? Brushes.Transparent;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Upper-cases a text in the current culture; anything else passes through.</summary>
public sealed class UpperConverter : IValueConverter
{
    /// <summary>
    /// The current culture, not the binding's culture argument, decides the casing rules; non-text
    /// values, null included, come back unchanged.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string s ? s.ToUpper(CultureInfo.CurrentCulture) : value;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
