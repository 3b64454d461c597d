/*
 * The transform an animation drives: the element's own render transform of the wanted kind, or a
 * new one put in its place, so an animation never writes into a frozen or shared transform.
 */
using System.Windows;
using System.Windows.Media;

namespace EvraFen.App.Views;

public static partial class Motion
{
    /// <summary>The element's own, animatable transform of type <typeparamref name="T"/>.</summary>
    public static T Own<T>(UIElement element) where T : Transform, new()
    {
        if (element.RenderTransform is T own && !own.IsFrozen)
            return own;
        var fresh = new T();
        element.RenderTransform = fresh;
        return fresh;
    }
}
