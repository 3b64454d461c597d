/*
 * Loads the control's XAML markup through InitializeComponent and adds no behaviour of its own.
 */
using System.Windows.Controls;

namespace EvraFen.App.Views;

/// <summary>Code-behind is XAML boilerplate only.</summary>
public partial class AuditView : UserControl
{
    public AuditView()
    {
        InitializeComponent();
    }
}
