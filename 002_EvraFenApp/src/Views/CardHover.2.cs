using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace EvraFen.App.Views;

/// <summary>
/// The strongest affordance in the game list: the border answers the pointer, so the mouse arriving over a card
/// reads as the card picking the mouse up.
/// </summary>
public static class CardHover
{
    // Attached, because the border is built inside the DataTemplate: the view-model has nothing to say about
    // hovering and should not have to.
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(CardHover),
            new PropertyMetadata(false, OnChanged));

    // The brush the animation owns, so leaving can tell our paint from anyone else's.
    private static readonly DependencyProperty BrushProperty =
        DependencyProperty.RegisterAttached("Brush", typeof(SolidColorBrush), typeof(CardHover));

    /// <summary>
    /// The same length for the glide in and the glide out.
    /// </summary>
    private static readonly TimeSpan Duration = TimeSpan.FromMilliseconds(150);

    public static bool GetIsEnabled(DependencyObject element) => (bool)element.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject element, bool value) =>
        element.SetValue(IsEnabledProperty, value);

    private static void OnChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        // Only a Border takes the hover; on any other element the property does nothing.
        if (element is not Border border)
            return;

        // Unhooked first, so a second change does not leave two handler pairs animating the same colour.
        border.MouseEnter -= OnEnter;
        border.MouseLeave -= OnLeave;

        if (e.NewValue is true)
        {
            border.MouseEnter += OnEnter;
            border.MouseLeave += OnLeave;
        }
    }

    private static void OnEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        var border = (Border)sender;

        // A card in a reduced-motion session still gets the colour, just not the glide.
        // Only a brush the card's style supplies is ours to animate: a local or triggered one, such as a failed
        // launch's red, must not be repainted as a pointer.
        if (SystemParameters.HighContrast ||
            DependencyPropertyHelper.GetValueSource(border, Border.BorderBrushProperty).BaseValueSource is not
                (BaseValueSource.Style or BaseValueSource.ImplicitStyleReference))
            return;

        if (border.TryFindResource("Color.Line.Border") is not Color from ||
            border.TryFindResource("Color.Line.Hover") is not Color to)
            return;

        // A fresh brush set as the local value, so the animation never touches the brush the style
        // shares with other cards.
        var brush = new SolidColorBrush(from);
        // Remembered so the leave can check the border still shows this very brush.
        border.SetValue(BrushProperty, brush);
        border.BorderBrush = brush;

        // When no animation runs, the colour jumps straight to its end.
        if (!Motion.Animate(brush, SolidColorBrush.ColorProperty,
                new ColorAnimation(from, to, Duration) { EasingFunction = Motion.EaseOut }))
            brush.Color = to;
    }

    private static void OnLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        var border = (Border)sender;

        // Ours only: if something else has repainted this border since, that paint stands.
        if (border.GetValue(BrushProperty) is not SolidColorBrush brush ||
            ReferenceEquals(border.ReadLocalValue(Border.BorderBrushProperty), brush) == false)
            return;

        if (border.TryFindResource("Color.Line.Border") is not Color resting)
            return;

        // The brush stops being ours as the leave starts; the resting style returns once the glide ends.
        border.ClearValue(BrushProperty);
        var animation = new ColorAnimation(resting, Duration) { EasingFunction = Motion.EaseOut };
        animation.Completed += (_, _) =>
        {
            // Cleared only if the border still holds this brush, so a paint set during the glide
            // is kept.
            if (ReferenceEquals(border.ReadLocalValue(Border.BorderBrushProperty), brush))
                border.ClearValue(Border.BorderBrushProperty);
        };

        // Without an animation the style's brush returns at once.
        if (!Motion.Animate(brush, SolidColorBrush.ColorProperty, animation))
            border.ClearValue(Border.BorderBrushProperty);
    }
}
