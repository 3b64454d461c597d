using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Licensing;

namespace EvraFen.App.ViewModels;

/// <summary>
/// The license forge. Two roles share it: <b>root</b> signs licenses directly and
/// supervises the sub-vendors; an <b>intendant</b> holds a delegated certificate, sells
/// keys within his quotas and reports his sales each month.
/// </summary>
public sealed partial class KeygenViewModel : ObservableObject, IPage
{
}
