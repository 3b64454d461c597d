using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Licensing;

namespace EvraFen.App.ViewModels;

/// <summary>
/// Открывает закрытый ключ выпуска по пути к файлу и парольной фразе.
/// </summary>
public sealed partial class IdentityViewModel : ObservableObject
{
}
