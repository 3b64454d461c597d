/*
 * The dashboard's radar: one spoke per axis, the measured values joined into a shape, and rings
 * drawn out to RingProgress. RingGlow brightens the rings for the ripple after the sweep. Both
 * are animatable so the view can play the entrance.
 */
using System.Windows;
using System.Windows.Media;
using EvraFen.App.ViewModels;

namespace EvraFen.App.Controls;

/// <summary>The score radar of the dashboard.</summary>
public sealed class RadarChart : FrameworkElement
{
    public static readonly DependencyProperty AxesProperty = DependencyProperty.Register(
        nameof(Axes), typeof(IReadOnlyList<RadarAxis>), typeof(RadarChart),
        new FrameworkPropertyMetadata(Array.Empty<RadarAxis>(), FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty RingProgressProperty = DependencyProperty.Register(
        nameof(RingProgress), typeof(double), typeof(RadarChart),
        new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty RingGlowProperty = DependencyProperty.Register(
        nameof(RingGlow), typeof(double), typeof(RadarChart),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public IReadOnlyList<RadarAxis> Axes { get => (IReadOnlyList<RadarAxis>)GetValue(AxesProperty); set => SetValue(AxesProperty, value); }

    /// <summary>How far the rings are drawn, from 0 (none) to 1 (all).</summary>
    public double RingProgress { get => (double)GetValue(RingProgressProperty); set => SetValue(RingProgressProperty, value); }

    /// <summary>Extra brightness of the rings, from 0 to 1.</summary>
    public double RingGlow { get => (double)GetValue(RingGlowProperty); set => SetValue(RingGlowProperty, value); }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        var radius = Math.Min(ActualWidth, ActualHeight) / 2 - 4;
        if (radius <= 0)
            return;
        var ring = new Pen(new SolidColorBrush(Color.FromArgb((byte)(60 + 160 * RingGlow), 255, 255, 255)), 1);
        for (var i = 1; i <= 4; i++)
        {
            if (i / 4.0 > RingProgress)
                break;
            drawingContext.DrawEllipse(null, ring, center, radius * i / 4, radius * i / 4);
        }

        var axes = Axes ?? [];
        if (axes.Count == 0)
            return;
        var shape = new StreamGeometry();
        using (var g = shape.Open())
        {
            for (var i = 0; i < axes.Count; i++)
            {
                var angle = 2 * Math.PI * i / axes.Count - Math.PI / 2;
                var end = new Point(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle));
                drawingContext.DrawLine(ring, center, end);
                var r = radius * (axes[i].Value ?? 0) / 100.0;
                var point = new Point(center.X + r * Math.Cos(angle), center.Y + r * Math.Sin(angle));
                if (i == 0) g.BeginFigure(point, isFilled: true, isClosed: true);
                else g.LineTo(point, isStroked: true, isSmoothJoin: false);
            }
        }
        shape.Freeze();
        drawingContext.DrawGeometry(new SolidColorBrush(Color.FromArgb(70, 140, 120, 255)),
            new Pen(Brushes.MediumPurple, 1.5), shape);
    }
}
