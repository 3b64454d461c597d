/*
 * Pulses the session marker's opacity from 1 to 0.5 and back, one second each way, while the
 * marker is shown. The XAML wires the marker's IsVisibleChanged to the handler below.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace EvraFen.App.Views;

public partial class SessionView : UserControl
{
    public SessionView()
    {
        InitializeComponent();
    }

    // The dot pulses while it is on screen and stops once it is hidden.
    private void OnAgentDotVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        var dot = (UIElement)sender;
        // The event's NewValue is a boxed bool, so the pattern match tests for shown versus
        // hidden.
        if (e.NewValue is true)
            Motion.Animate(dot, UIElement.OpacityProperty,
                new DoubleAnimation(1.0, 0.5, TimeSpan.FromSeconds(1))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                });
        else
            Motion.Stop(dot, UIElement.OpacityProperty);
    }
}
