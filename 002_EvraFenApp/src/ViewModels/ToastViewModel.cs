/*
 * Wraps a Toast record for display, exposing its fields read-only, and gives it a close command
 * that hands this instance to the owner's close callback.
 */
using EvraFen.App.Mvvm;
using EvraFen.App.Services;

namespace EvraFen.App.ViewModels;

/// <summary>Un toast affiché, que sa commande ferme.</summary>
public sealed partial class ToastViewModel : ObservableObject
{
    private readonly Toast _toast;

    public ToastViewModel(Toast toast, System.Action<ToastViewModel> close)
    {
        _toast = toast;
        CloseCommand = new RelayCommand(() => close(this));
    }

    public string Title => _toast.Title;
    public string Message => _toast.Message;
    public Tone Tone => _toast.Tone;
    public string Glyph => _toast.Icon;

    public RelayCommand CloseCommand { get; }
}
