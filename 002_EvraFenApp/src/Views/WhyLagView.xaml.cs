/*
 * Code-behind that does nothing beyond loading its XAML layout.
 */
using System.Windows.Controls;

namespace EvraFen.App.Views;

public partial class WhyLagView : UserControl
{
    public WhyLagView()
    {
        InitializeComponent();
    }
}
