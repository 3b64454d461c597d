/*
 * Code-behind that only loads the view's XAML through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace EvraFen.App.Views;

public partial class PlaceboView : UserControl
{
    public PlaceboView()
    {
        InitializeComponent();
    }

}
