/*
 * Defines the Keygen Notes mode screen as a user control whose layout comes from its paired
 * markup.
 */
using System.Windows.Controls;

namespace EvraFen.App.Views;

/// <summary>
/// Code-behind for the Keygen Notes mode view.
/// </summary>
public partial class KeygenNotesView : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="KeygenNotesView"/> class.
    /// </summary>
    public KeygenNotesView()
    {
        // Loads the markup layout; named elements exist only after this call.
        InitializeComponent();
    }
}
