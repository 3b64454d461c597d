using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using EvraFen.App.Controls;

namespace EvraFen.App.Views;

public partial class DashboardView : UserControl
{
    // Auto-follow the tail of the journal only while the operator is still
    // sitting at it; scrolling up to read backlog must not be yanked back.
    private bool _follow = true;

    /// <summary>
    /// InitializeComponent builds the tree declared in DashboardView.xaml, including Radar and
    /// JournalScroll.
    /// </summary>
    public DashboardView() => InitializeComponent();

    // The radar draws in with one sweep of its rings, followed by a short
    // glow ripple over them. Driven by RadarChart's animatable progress/glow.
    private void OnRadarLoaded(object sender, RoutedEventArgs e)
    {
        var radar = (RadarChart)sender;
        var sweep = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(600)) { EasingFunction = Motion.EaseOut };
        if (!Motion.Animate(radar, RadarChart.RingProgressProperty, sweep))
        {
            return; // no sweep was started, so no ripple either
        }
        var ripple = new DoubleAnimationUsingKeyFrames
        {
            BeginTime = TimeSpan.FromMilliseconds(600), // follows the sweep
            Duration = TimeSpan.FromMilliseconds(150),
        };
        // The glow peaks at 35% of 150 ms (about 52 ms) and falls back to zero by the end, so it
        // ends fully off.
        ripple.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromPercent(0.35)));
        ripple.KeyFrames.Add(new LinearDoubleKeyFrame(0.0, KeyTime.FromPercent(1.0)));
        Motion.Animate(radar, RadarChart.RingGlowProperty, ripple);
    }

    private void OnJournalScrolled(object sender, ScrollChangedEventArgs e)
    {
        // No change in extent means the operator scrolled. Only then is follow mode re-evaluated;
        // growth from new lines keeps the current mode.
        if (e.ExtentHeightChange == 0)
        {
            // Within one unit of the bottom counts as at the tail, so fractional offsets don't
            // turn following off.
            _follow = JournalScroll.VerticalOffset >= JournalScroll.ScrollableHeight - 1;
        }
        else if (_follow)
        {
            JournalScroll.ScrollToEnd();
        }
    }
}
