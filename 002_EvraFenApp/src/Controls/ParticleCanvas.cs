/*
 * A layer of short-lived sparks: Burst throws a number of them out from the centre, each fading
 * as it flies, and removes them when they are done. Nothing runs while no burst is playing, and
 * with motion off a burst shows nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using EvraFen.App.Views;

namespace EvraFen.App.Controls;

/// <summary>Sparks thrown out from the centre.</summary>
public sealed class ParticleCanvas : Canvas
{
    private static readonly TimeSpan Life = TimeSpan.FromMilliseconds(900);
    private readonly Random _random = new();

    /// <summary>Throws <paramref name="count"/> sparks out from the centre.</summary>
    public void Burst(int count)
    {
        if (!Motion.Enabled || ActualWidth <= 0 || ActualHeight <= 0)
            return;
        var reach = Math.Min(ActualWidth, ActualHeight) / 2;
        for (var i = 0; i < count; i++)
        {
            var spark = new Ellipse { Width = 3, Height = 3, Fill = Brushes.White, IsHitTestVisible = false };
            var move = new TranslateTransform(ActualWidth / 2, ActualHeight / 2);
            spark.RenderTransform = move;
            Children.Add(spark);
            var angle = _random.NextDouble() * 2 * Math.PI;
            var distance = reach * (0.3 + 0.7 * _random.NextDouble());
            move.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(move.X + distance * Math.Cos(angle), Life) { EasingFunction = Motion.EaseOut });
            move.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(move.Y + distance * Math.Sin(angle), Life) { EasingFunction = Motion.EaseOut });
            var fade = new DoubleAnimation(1, 0, Life);
            fade.Completed += (_, _) => Children.Remove(spark);
            spark.BeginAnimation(OpacityProperty, fade);
        }
    }
}
