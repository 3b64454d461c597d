/*
 * Polls the process list every 1.5 seconds, but only while the control is visible. Becoming
 * visible starts the timer, and hiding or unloading stops it. Each refresh goes through a
 * ProcessesViewModel DataContext, so any other DataContext is skipped.
 */
using EvraFen.App.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace EvraFen.App.Views
{
    public partial class ProcessesView : UserControl
    {
        private readonly System.Windows.Threading.DispatcherTimer _refresh = new()
        { Interval = System.TimeSpan.FromSeconds(1.5) };

        public ProcessesView()
        {
            InitializeComponent();
            _refresh.Tick += async (_, _) =>
            {
                if (DataContext is ProcessesViewModel vm) await vm.RefreshAsync();
            };

            // Only poll while this tab is showing.
            IsVisibleChanged += async (_, e) =>
            {
                if (e.NewValue is true)
                {
                    _refresh.Start();
                    // Refreshes at once so a newly shown tab doesn't wait 1.5 s for its first
                    // tick.
                    if (DataContext is ProcessesViewModel vm) await vm.RefreshAsync();
                }
                else
                {
                    _refresh.Stop();
                }
            };
            Unloaded += (_, _) => _refresh.Stop();
        }
    }
}
