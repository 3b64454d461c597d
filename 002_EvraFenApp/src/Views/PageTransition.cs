/*
 * Animates page changes in any ContentControl whose attached IsEnabled is true. Turning it on
 * subscribes to the control's Content changes. Each new non-null page, outside high-contrast mode,
 * first goes through Motion.Enter on the host, and a card cascade is queued for after layout only
 * if that returns true. The cascade gathers the visible cards, orders them by row and then left to
 * right, and starts Motion.Rise on at most sixteen of them, each with a longer delay.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvraFen.App.Views;

/// <summary>
/// Cascade on every page change. The ContentControl fades and scales in; then each card in it
/// rises in document order — the eye follows the move instead of jumping to the new set. Written
/// once here so every page shares it.
/// </summary>
public static class PageTransition
{
    private const double FromScale = 0.98;
    private const double CardRise = 22;
    private const int MaxCards = 16;

    private static readonly TimeSpan Duration = TimeSpan.FromMilliseconds(220);
    private static readonly TimeSpan CardDuration = TimeSpan.FromMilliseconds(380);
    private static readonly TimeSpan CardStep = TimeSpan.FromMilliseconds(45);

    /// <summary>
    /// The descriptor lets a handler watch ContentProperty on any ContentControl without
    /// subclassing it.
    /// </summary>
    private static readonly DependencyPropertyDescriptor Content =
        DependencyPropertyDescriptor.FromProperty(ContentControl.ContentProperty, typeof(ContentControl));

    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(PageTransition),
            new PropertyMetadata(false, OnChanged));

    public static bool GetIsEnabled(DependencyObject element) => (bool)element.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject element, bool value) => element.SetValue(IsEnabledProperty, value);

    private static void OnChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is not ContentControl host) return;
        // Removing first keeps at most one handler per host, and setting false leaves none.
        Content.RemoveValueChanged(host, OnContentChanged);
        if (e.NewValue is bool on && on) Content.AddValueChanged(host, OnContentChanged);
    }

    private static void OnContentChanged(object? sender, EventArgs e)
    {
        if (sender is not ContentControl host || host.Content is null || SystemParameters.HighContrast) return;

        if (!Motion.Enter(host, FromScale, Duration)) return;

        // Loaded priority runs after layout, so the new cards already have the sizes and positions
        // that Collect reads.
        host.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() => Cascade(host)));
    }

    private static void Cascade(ContentControl host)
    {
        var cards = new List<(Border Card, Point At)>();
        Collect(host, host, cards);

        int i = 0;
        // Tops are grouped into 24-pixel bands: a card at Y = 10 gets row 0 and one at Y = 30 gets
        // row 1, because 30 / 24 rounds to 1.
        foreach (var (card, _) in cards
            .OrderBy(c => Math.Round(c.At.Y / 24))   // rows first, then the row order left to right
            .ThenBy(c => c.At.X)
            .Take(MaxCards))
        {
            // Each card starts 45 ms after the one before it, so the sixteenth (i = 15) starts at
            // 675 ms; cards after the sixteenth are not animated.
            Motion.Rise(card, CardRise, CardStep * i++, CardDuration);
        }
    }

    /// <summary>
    /// The page's visible cards, going down the tree. It does not go inside a card, so cells
    /// nested in one are not counted as cards of their own.
    /// </summary>
    private static void Collect(DependencyObject node, ContentControl host, List<(Border, Point)> cards)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
        {
            var child = VisualTreeHelper.GetChild(node, i);

            // A Border that fails any of these tests is not a card, so its children are still
            // searched.
            if (child is Border card && card.IsVisible && CardHover.GetIsEnabled(card))
            {
                var at = card.TransformToAncestor(host).Transform(new Point());
                // Only cards that overlap the host's height are kept. With a 600-high host, a card
                // at Y = 650 is dropped, while one at Y = -30 that is 40 high still shows 10
                // pixels and is kept.
                if (at.Y < host.ActualHeight && at.Y + card.ActualHeight > 0)
                    cards.Add((card, at));
                continue;    // down the other branches, not into the card
            }

            Collect(child, host, cards);
        }
    }
}
