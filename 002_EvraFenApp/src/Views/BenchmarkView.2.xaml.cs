using System.Windows;
using System.Windows.Controls;

using EvraFen.App.ViewModels;
using EvraFen.Hardware.Probes;

namespace EvraFen.App.Views;

public partial class BenchmarkView : UserControl
{
}
