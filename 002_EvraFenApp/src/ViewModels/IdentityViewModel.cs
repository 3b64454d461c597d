/*
 * Holds the path of a key archive, prefilled from the access object's suggestion, and a passphrase
 * the view can set but never read back. Changing the path, by typing or browsing, clears any
 * earlier error and rechecks whether Unlock is allowed. Unlock passes the path, and the passphrase
 * or null when it is empty, to the access object. It then clears the passphrase and either raises
 * Unlocked or shows a message for the returned status.
 */
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Licensing;

namespace EvraFen.App.ViewModels;

/// <summary>
/// Unlocks the key archive the user picks, optionally with a passphrase.
/// </summary>
public sealed partial class IdentityViewModel : ObservableObject
{
    private readonly KeygenAccess _access;
    private readonly IUserInteraction _ui;
    private string? _path;
    private string? _error;

    public event Action? Unlocked;

    public IdentityViewModel(KeygenAccess access, IUserInteraction ui)
    {
        _access = access;
        _ui = ui;
        _path = access.SuggestedPath;
        BrowseCommand = new RelayCommand(Browse);
        // Unlock can run only when Path is not blank, which is why Unlock may use Path! safely.
        UnlockCommand = new RelayCommand(Unlock, () => !string.IsNullOrWhiteSpace(Path));
    }

    public string? Path
    {
        get => _path;
        set
        {
            if (Set(ref _path, value))
            {
                // A new path makes the previous error stale, so it is cleared.
                Error = null;
                Raise(nameof(FileName));
                UnlockCommand.Refresh();
            }
        }
    }

    /// <summary>
    /// Shows only the last path segment, or a placeholder text when the path is null or empty.
    /// </summary>
    public string FileName => Path is { Length: > 0 } p ? System.IO.Path.GetFileName(p)
                                                        : UiText.Get("Identity.NoFile");

    public string? Error
    {
        get => _error;
        private set => Set(ref _error, value);
    }

    public RelayCommand BrowseCommand { get; }
    public RelayCommand UnlockCommand { get; }

    public string Passphrase { private get; set; } = string.Empty;

    private void Browse()
    {
        var picked = _ui.AskOpenPath(UiText.Get("Identity.Filter"));
        if (picked is not null)
        {
            Path = picked;
        }
    }

    private void Unlock()
    {
        var status = _access.Unlock(Path!, Passphrase is { Length: > 0 } ? Passphrase : null);
        // Never keep the passphrase once used; it is no longer needed and must not linger.
        Passphrase = string.Empty;

        if (status is UnlockStatus.Publisher or UnlockStatus.Reseller)
        {
            Error = null;
            Unlocked?.Invoke();
            return;
        }

        // The message key comes from the status name, so each status other than success needs a
        // matching "Identity.Status." text entry.
        Error = UiText.Get($"Identity.Status.{status}");
    }
}
