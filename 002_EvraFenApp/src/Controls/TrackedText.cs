/*
 * A heading with letter tracking: the text is drawn character by character with extra space
 * between them, so titles read as a wordmark.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace EvraFen.App.Controls;

/// <summary>A single line of letter-spaced text.</summary>
public sealed class TrackedText : FrameworkElement
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(TrackedText),
        new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TrackingProperty = DependencyProperty.Register(
        nameof(Tracking), typeof(double), typeof(TrackedText),
        new FrameworkPropertyMetadata(2.0, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register(
        nameof(Foreground), typeof(Brush), typeof(TrackedText),
        new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FontSizeProperty = DependencyProperty.Register(
        nameof(FontSize), typeof(double), typeof(TrackedText),
        new FrameworkPropertyMetadata(14.0, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender));

    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }

    /// <summary>Extra space after each character, in device-independent units.</summary>
    public double Tracking { get => (double)GetValue(TrackingProperty); set => SetValue(TrackingProperty, value); }

    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }

    protected override Size MeasureOverride(Size availableSize)
    {
        var width = 0.0;
        var height = 0.0;
        foreach (var glyph in Glyphs())
        {
            width += glyph.WidthIncludingTrailingWhitespace + Tracking;
            height = Math.Max(height, glyph.Height);
        }
        return new Size(Math.Max(0, width - Tracking), height);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var x = 0.0;
        foreach (var glyph in Glyphs())
        {
            drawingContext.DrawText(glyph, new Point(x, 0));
            x += glyph.WidthIncludingTrailingWhitespace + Tracking;
        }
    }

    private IEnumerable<FormattedText> Glyphs()
    {
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        foreach (var c in Text ?? string.Empty)
            yield return new FormattedText(c.ToString(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), FontSize, Foreground, dpi);
    }
}
