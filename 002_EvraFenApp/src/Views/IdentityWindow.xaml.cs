using System.Windows;
using System.Windows.Controls;
using EvraFen.App.Controls;
using EvraFen.App.ViewModels;

namespace EvraFen.App.Views;

/// <summary>
/// The passphrase prompt. It closes with a positive result once the model
/// reports that it unlocked, and with a negative one when cancelled.
/// </summary>
public partial class IdentityWindow : Window
{
    private readonly IdentityViewModel _model;

    public IdentityWindow(IdentityViewModel model)
    {
        InitializeComponent();
        _model = model;
        DataContext = model;

        model.Unlocked += OnUnlocked;
        // Unsubscribing keeps a later Unlocked from setting DialogResult on this closed window.
        Closed += (_, _) => model.Unlocked -= OnUnlocked;
        Loaded += (_, _) => PassphraseBox.Focus();
    }

    private void OnUnlock(object sender, RoutedEventArgs e)
    {
        // PasswordBox.Password is not bindable, so it is copied to the model by hand.
        _model.Passphrase = PassphraseBox.Password;
        PassphraseBox.Clear(); // the secret does not stay in the box
        // The window closes only through Unlocked. A failed unlock leaves it open with an empty
        // box.
        if (_model.UnlockCommand.CanExecute(null))
        {
            _model.UnlockCommand.Execute(null);
        }
    }

    private void OnUnlocked()
    {
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
