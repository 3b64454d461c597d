using System.Windows.Controls;

namespace EvraFen.App.Views;

/// <summary>The Debloat screen; no code-behind behaviour is required.</summary>
public partial class DebloatView : UserControl
{
    /// <summary>
    /// Only loads the XAML; this screen has no code-behind setup.
    /// </summary>
    public DebloatView() => InitializeComponent();
}
