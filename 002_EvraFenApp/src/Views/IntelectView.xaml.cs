/*
 * Defines the Intelect mode screen as a user control whose layout comes from its paired markup.
 */
using System.Windows.Controls;

namespace EvraFen.App.Views;

/// <summary>
/// Code-behind for the Intelect mode view.
/// </summary>
public partial class IntelectView : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="IntelectView"/> class.
    /// </summary>
    public IntelectView()
    {
        // Loads the markup layout; named elements exist only after this call.
        InitializeComponent();
    }
}
