using System.Windows;
using System.Windows.Controls;

using EvraFen.App.ViewModels;

namespace EvraFen.App.Views;

public partial class BenchmarkView : UserControl
{
}
