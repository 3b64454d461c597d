using EvraFen.App.Mvvm;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

/// <summary>
/// One of the machine's devices, and whether Windows delivers its interrupts as
/// message-signalled interrupts.
/// </summary>
public sealed partial class MsiDeviceViewModel
{
}
