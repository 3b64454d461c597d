using System.Windows.Controls;

namespace EvraFen.App.Views;

/// <summary>
/// The Detox screen; no code-behind behaviour is required.
/// </summary>
public partial class DetoxView : UserControl
{
    /// <summary>
    /// Only loads the XAML; this screen has no code-behind setup.
    /// </summary>
    public DetoxView() => InitializeComponent();
}
