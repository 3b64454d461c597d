/*
 * Reads memory pressure through the ToolsViewModel on each one-second tick while shown. Unlike the
 * process list, showing the tab doesn't read at once, so the first reading lands a second later.
 */
using EvraFen.App.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace EvraFen.App.Views;

public partial class ToolsView : UserControl
{
    // Ticks only while visible: the pressure bar reads once a second while
    // the tab is open.
    private readonly System.Windows.Threading.DispatcherTimer _memory = new()
    { Interval = System.TimeSpan.FromSeconds(1) };

    public ToolsView()
    {
        InitializeComponent();
        _memory.Tick += (_, _) => (DataContext as ToolsViewModel)?.Memory.Refresh();
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true) _memory.Start(); else _memory.Stop();
        };
        Unloaded += (_, _) => _memory.Stop();
    }
}
