using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using EvraFen.App.Mvvm;

namespace EvraFen.App.Views
{
    public partial class LibraryView : UserControl
    {
        public LibraryView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Priority menu opened: pulses its toggle, lets Escape close it and
        /// focuses the current (or else the first) enabled entry.
        /// </summary>
        private void OnPriorityMenuOpened(object sender, EventArgs e)
        {
            if (sender is not Popup popup) return;

            // Gentle pulse first.
            if (popup.PlacementTarget is ToggleButton target)
                Motion.Pulse(target, 1.05, TimeSpan.FromMilliseconds(200));

            // Removing before adding keeps exactly one key handler however often the menu opens,
            // so Escape is never handled more than once.
            popup.PreviewKeyDown -= OnPriorityMenuKey;
            popup.PreviewKeyDown += OnPriorityMenuKey;

            var child = popup.Child;
            // This is deferred at Input priority, which runs after pending render and loaded work,
            // so the popup's buttons exist and can take focus.
            child?.Dispatcher.BeginInvoke(new Action(() =>
            {
                var buttons = FindButtons(child!).Where(b => b.IsEnabled).ToList();
                // A Tag of true marks the current entry. If no entry is enabled, nothing gets
                // focus.
                var target = buttons.FirstOrDefault(b => b.Tag is true) ?? buttons.FirstOrDefault();
                target?.Focus();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Only Escape is handled. It closes the menu, returns focus to the toggle and stops the
        /// key from going further.
        /// </summary>
        private static void OnPriorityMenuKey(object sender, KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                if (sender is Popup popup)
                {
                    popup.IsOpen = false;
                    popup.PlacementTarget?.Focus();
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// This is a depth-first walk in tree order, so "first" means the earliest button in the
        /// tree. It also descends into buttons and yields any nested inside them.
        /// </summary>
        private static IEnumerable<Button> FindButtons(DependencyObject root)
        {
            for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                if (child is Button button) yield return button;
                foreach (var nested in FindButtons(child)) yield return nested;
            }
        }

        /// <summary>
        /// A chip that a click has just checked plays its animation.
        /// </summary>
        private void OnModuloxClick(object sender, RoutedEventArgs e)
        {
            // A click that unchecks the chip plays nothing.
            if (sender is ToggleButton { IsChecked: true } chip)
                PlayModulox(chip);
        }

        /// <summary>
        /// Plays the chip animation: a scale pulse, an expanding ring and a
        /// fade-in of the header's text line. Returns false when the pulse
        /// does not run.
        /// </summary>
        internal static bool PlayModulox(ToggleButton chip)
        {
            // When the pulse does not run, the ring and fade are skipped too.
            if (!Motion.Pulse(chip, 1.08, TimeSpan.FromMilliseconds(250))) return false;

            // Expanding ring on the first ellipse beside the chip.
            if (chip.Parent is Grid host)
            {
                // Only the first ellipse in the chip's parent Grid rings. Without one, there is no
                // ring.
                var ring = host.Children.OfType<System.Windows.Shapes.Ellipse>().FirstOrDefault();
                if (ring != null) Motion.Ring(ring, 2.5, TimeSpan.FromMilliseconds(400));
            }

            // The header's text line fades in.
            if (chip.Parent is FrameworkElement host2 && host2.Parent is Panel header)
            {
                var line = header.Children.OfType<System.Windows.Controls.TextBlock>().FirstOrDefault();
                // The fade is queued at Render priority and its result is discarded.
                if (line != null)
                    line.Dispatcher.BeginInvoke(
                        new Func<bool>(() => Motion.FadeIn(line, TimeSpan.FromMilliseconds(300))),
                        System.Windows.Threading.DispatcherPriority.Render);
            }

            return true;
        }
    }
}
