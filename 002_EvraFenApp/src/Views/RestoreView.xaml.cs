/*
 * Code-behind that only loads this view's XAML layout.
 */
using System.Windows.Controls;

namespace EvraFen.App.Views;

public partial class RestoreView : UserControl
{
    public RestoreView()
    {
        InitializeComponent();
    }
}
