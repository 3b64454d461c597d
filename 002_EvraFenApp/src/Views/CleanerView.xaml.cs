/*
 * A user control whose only code builds its XAML-declared content when constructed.
 */
using System.Windows;
using System.Windows.Controls;

using EvraFen.App.ViewModels;

namespace EvraFen.App.Views;

public partial class CleanerView : UserControl
{
    public CleanerView()
    {
        InitializeComponent();
    }
}
