/*
 * Drives the launch window's visuals from its view model. On load it starts the intro storyboards,
 * subscribes to the model's Started, Completed, SecondElapsed and PropertyChanged events, and then
 * calls Play, so any events that Play raises already reach the handlers. Each handler starts
 * storyboards looked up by resource key, and some also fire particle bursts. Closing detaches the
 * same four handlers before calling Stop.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Animation;
using EvraFen.App.Controls;
using EvraFen.App.ViewModels;

namespace EvraFen.App.Views
{
    public partial class LaunchSequenceWindow : Window
    {
        public LaunchSequenceWindow(LaunchSequenceViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            ViewModel = viewModel;
            Loaded += OnLoaded;
            Closed += OnClosed;
        }

        public LaunchSequenceViewModel ViewModel { get; }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Motion.ForceBegin((Storyboard)FindResource("Intro"), this);
            Motion.ForceBegin((Storyboard)FindResource("Rings"), this);
            Motion.ForceBegin((Storyboard)FindResource("CoreBreathe"), this);

            ViewModel.Started += OnSequenceStarted;
            ViewModel.Completed += OnSequenceCompleted;
            ViewModel.SecondElapsed += OnSecondElapsed;
            ViewModel.PropertyChanged += OnViewModelChanged;
            ViewModel.Play();
        }

        private void OnClosed(object sender, EventArgs e)
        {
            // Detaching keeps the view model's later events from reaching the handlers of this
            // closed window.
            ViewModel.Started -= OnSequenceStarted;
            ViewModel.Completed -= OnSequenceCompleted;
            ViewModel.SecondElapsed -= OnSecondElapsed;
            ViewModel.PropertyChanged -= OnViewModelChanged;
            ViewModel.Stop();
        }

        private void OnSequenceStarted()
        {
            // The start gets the heavier effect: shockwave, flash and scan line plus 90 particles.
            // Completion reuses ScreenFlash with 60 particles.
            Motion.ForceBegin((Storyboard)FindResource("Shockwave"), this);
            Motion.ForceBegin((Storyboard)FindResource("ScreenFlash"), this);
            Motion.ForceBegin((Storyboard)FindResource("ScanLine"), this);
            Particles.Burst(90);
        }

        private void OnSequenceCompleted()
        {
            Motion.ForceBegin((Storyboard)FindResource("CoreBurst"), this);
            Motion.ForceBegin((Storyboard)FindResource("ScreenFlash"), this);
            Particles.Burst(60);
        }

        private void OnSecondElapsed()
        {
            Motion.ForceBegin((Storyboard)FindResource("TimerTick"), this);
        }

        private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Breathe and TimerIn start only when SessionActive turns true. They are skipped while
            // SessionDot is not yet loaded.
            if (e.PropertyName == nameof(LaunchSequenceViewModel.SessionActive)
                && ViewModel.SessionActive && SessionDot.IsLoaded)
            {
                Motion.ForceBegin((Storyboard)FindResource("Breathe"), this);
                Motion.ForceBegin((Storyboard)FindResource("TimerIn"), this);
            }
        }

        private void OnReplay(object sender, RoutedEventArgs e)
        {
            // Replay reuses the subscriptions made in OnLoaded, so it only calls Play again.
            ViewModel.Play();
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
