using System.Windows;
using System.Windows.Controls;

using EvraFen.App.ViewModels;
using EvraFen.Hardware.Probes;

namespace EvraFen.App.Views;

public partial class BenchmarkView : UserControl
{
    public BenchmarkView()
    {
        // Builds the layout declared in XAML; named elements are unset until this call.
        InitializeComponent();
    }
}
