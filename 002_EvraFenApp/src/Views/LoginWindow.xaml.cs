using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using EvraFen.App.ViewModels;

namespace EvraFen.App.Views
{
    public partial class LoginWindow : Window
    {
        private readonly LoginViewModel _model;
        private readonly Action _opened;
        /// <summary>
        /// This is the slide index last animated to. It is seeded from the model, so the first
        /// change is compared with the initial slide.
        /// </summary>
        private int _shownSlide;

        public LoginWindow(LoginViewModel model, Action opened)
        {
            InitializeComponent();
            _model = model;
            _opened = opened;
            _shownSlide = model.SlideIndex;
            DataContext = model;

            // Activation plays the hand-off.
            model.Activated += OnActivated;
            model.PropertyChanged += OnModelChanged;

            // Arrow keys step through the slides.
            PreviewKeyDown += OnPreviewKeyDown;

            Loaded += (_, _) =>
            {
                // The key field gets focus only when Mode is not its default value.
                if (model.Mode != default)
                    KeyBox.Focus();
                Intro();
            };
        }

        protected override void OnClosed(EventArgs e)
        {
            _model.Activated -= OnActivated;
            _model.PropertyChanged -= OnModelChanged;
            base.OnClosed(e);
        }

        // ------------------------------------------------------------
        // Intro — a staggered entry instead of everything at once.

        private void Intro()
        {
            // Delays of 0, 180 and 360 ms stagger the entry. Brand has no offset, so it only
            // fades.
            Rise(Brand, null, 0, 0);           // brand first
            Rise(SlideHost, SlideOffset, 180, 28);   // then the slide
            Rise(Panel, PanelOffset, 360, 36, vertical: true);
        }

        /// <summary>
        /// One element rising in: fade in, slide along.
        /// </summary>
        private static void Rise(UIElement element, TranslateTransform? offset,
                                 int delay, double distance, bool vertical = false)
        {
            var begin = TimeSpan.FromMilliseconds(delay);
            Motion.ForceAnimate(element, OpacityProperty, new DoubleAnimation(0, 1,
                TimeSpan.FromMilliseconds(520)) { BeginTime = begin });

            if (offset is not null)
            {
                var property = vertical ? TranslateTransform.YProperty : TranslateTransform.XProperty;
                // The slide lasts 620 ms against a 520 ms fade, so movement settles after the
                // element is fully visible. For example, the panel starts 36 px down and arrives
                // at 980 ms.
                Motion.ForceAnimate(offset, property, new DoubleAnimation(distance, 0,
                    TimeSpan.FromMilliseconds(620)) { BeginTime = begin, EasingFunction = Motion.EaseOut });
            }
        }

        // A slide change slides and fades the new slide in from the
        // direction of navigation — instead of the old one simply
        // switching off.

        private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(LoginViewModel.SlideIndex)) return;
            // A repeated notification for the same index animates nothing.
            if (_model.SlideIndex == _shownSlide) return;

            // A higher index enters from X = 44 and a lower one from X = -44. For example, going
            // from slide 2 to 3 starts at 44.
            var direction = _model.SlideIndex > _shownSlide ? 1 : -1;
            _shownSlide = _model.SlideIndex;

            Motion.ForceAnimate(SlideHost, OpacityProperty, new DoubleAnimation(0, 1,
                TimeSpan.FromMilliseconds(380)));
            Motion.ForceAnimate(SlideOffset, TranslateTransform.XProperty,
                new DoubleAnimation(44 * direction, 0, TimeSpan.FromMilliseconds(460))
                { EasingFunction = Motion.EaseOut });
        }

        /// <summary>
        /// Arrow keys step through the showcase slides — but never
        /// while the key field has the keyboard.
        /// </summary>
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Arrows are left to the key field's caret.
            if (KeyBox.IsKeyboardFocusWithin) return;

            var command = e.Key switch
            {
                Key.Left => _model.PreviousCommand,
                Key.Right => _model.NextCommand,
                _ => null
            };

            // The key is marked handled only when a step ran. At either end, where CanExecute is
            // false, it passes on.
            if (command?.CanExecute(null) == true)
            {
                command.Execute(null);
                e.Handled = true;
            }
        }

        // ------------------------------------------------------------
        // Hand-off: the mark charges, the panel glow swells and
        // releases, the window dissolves — and only then is the next
        // window opened.

        private void OnActivated()
        {
            // Charge: the mark swells and settles back.
            var charge = new DoubleAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromMilliseconds(500)
            };
            // The mark peaks at 1.35 at 200 ms and is back to 1.0 at 500 ms. The same timeline
            // drives X and Y, so it scales uniformly.
            charge.KeyFrames.Add(new EasingDoubleKeyFrame(1.35,
                KeyTime.FromPercent(0.4), Motion.EaseOut));
            charge.KeyFrames.Add(new EasingDoubleKeyFrame(1.0,
                KeyTime.FromPercent(1.0), Motion.EaseOut));
            Motion.ForceAnimate(MarkScale, ScaleTransform.ScaleXProperty, charge);
            Motion.ForceAnimate(MarkScale, ScaleTransform.ScaleYProperty, charge);

            // The panel glow swells only briefly; the transition takes over.
            if (PanelFrame.Effect is DropShadowEffect glow && !glow.IsFrozen)
            {
                var flare = new DoubleAnimationUsingKeyFrames
                {
                    Duration = TimeSpan.FromMilliseconds(700)
                };
                // The glow rises to 1 at 210 ms and settles to 0.35 at 700 ms.
                flare.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.3)));
                flare.KeyFrames.Add(new LinearDoubleKeyFrame(0.35, KeyTime.FromPercent(1.0)));
                Motion.ForceAnimate(glow, DropShadowEffect.OpacityProperty, flare);
            }

            // The fade runs from 650 to 970 ms, after the charge has settled.
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(320))
            { BeginTime = TimeSpan.FromMilliseconds(650) };
            fade.Completed += (_, _) => _opened();

            // When the fade does not start, the next window is opened at once, so the hand-off
            // never depends on the animation.
            if (!Motion.ForceAnimate(Root, OpacityProperty, fade))
                _opened();
        }

        private void OnMinimize(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
