/*
 * Collects a key file path and a passphrase and asks KeygenAccess to unlock the issuing key. On Ok
 * or NoInventory it raises Unlocked; on any other status it shows a localized error. The path
 * starts from the access object's suggestion, and each change clears the error and refreshes
 * FileName and the unlock command.
 */
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Licensing;

namespace EvraFen.App.ViewModels;

/// <summary>
/// Открывает закрытый ключ выпуска по пути к файлу и парольной фразе.
/// </summary>
public sealed class IdentityViewModel : ObservableObject
{
    private readonly KeygenAccess _access;
    private readonly IUserInteraction _ui;
    private string _path;
    private string? _error;

    /// <summary>Парольная фраза; стирается после каждой попытки открытия.</summary>
    public string Passphrase { private get; set; } = string.Empty;

    public IdentityViewModel(KeygenAccess access, IUserInteraction ui)
    {
        _access = access;
        _ui = ui;
        _path = access.SuggestedPath;
        BrowseCommand = new RelayCommand(Browse);
        // Unlock is enabled only for a non-blank path.
        UnlockCommand = new RelayCommand(Unlock, () => !string.IsNullOrWhiteSpace(Path));
    }

    /// <summary>Ключ открыт.</summary>
    public event Action? Unlocked;

    public string Path
    {
        get => _path;
        set
        {
            if (Set(ref _path, value))
            {
                // A stale error from the previous file is dropped as soon as the path changes.
                Error = null;
                Raise(nameof(FileName));
                UnlockCommand.Refresh();
            }
        }
    }

    public string FileName => Path is { Length: > 0 } ? System.IO.Path.GetFileName(Path) : UiText.Get("Identity.NoFile");

    public string? Error { get => _error; private set => Set(ref _error, value); }

    public RelayCommand BrowseCommand { get; }
    public RelayCommand UnlockCommand { get; }

    private void Browse()
    {
        var path = _ui.AskOpenPath(UiText.Get("Identity.Filter"));
        if (path is not null)
        {
            Path = path;
        }
    }

    private void Unlock()
    {
        // An empty passphrase is passed as null.
        var status = _access.Unlock(Path, Passphrase.Length == 0 ? null : Passphrase);
        // Cleared right after the call, whatever the outcome.
        Passphrase = string.Empty;
        // NoInventory counts as a successful unlock, just like Ok.
        if (status is UnlockStatus.Ok or UnlockStatus.NoInventory)
        {
            Error = null;
            Unlocked?.Invoke();
            return;
        }

        // The text key is built from the status name, for example "Identity.Status." followed by
        // that name.
        Error = UiText.Get($"Identity.Status.{status}");
    }
}
