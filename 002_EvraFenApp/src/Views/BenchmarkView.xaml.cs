/*
 * Loads the benchmark control's markup and adds no behaviour.
 */
using System.Windows;
using System.Windows.Controls;

namespace EvraFen.App.Views;

public partial class BenchmarkView : UserControl
{
    public BenchmarkView() => InitializeComponent();
}
