using EvraFen.App.Mvvm;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

/// <summary>
/// One of the machine's devices, and whether Windows delivers its interrupts as
/// message-signalled interrupts.
/// </summary>
public sealed class MsiDeviceViewModel(
    string title,
    string? devices,
    StatusText status,
    RelayCommand? activate,
    RelayCommand? deactivate)
{
    /// <summary>
    /// Read-only wrapper over constructor values. It raises no change notifications, so an update
    /// needs a new instance.
    /// </summary>
    public string Title => title;

    public string? Devices => devices;

    public StatusText Status => status;

    public RelayCommand? Activate => activate;

    public RelayCommand? Deactivate => deactivate;
}
