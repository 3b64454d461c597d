using EvraFen.App.Mvvm;

namespace EvraFen.App.ViewModels;

/// <summary>
/// Вариант срока ключа; <c>Days == null</c> — бессрочно.
/// </summary>
public sealed partial class TermOption : ObservableObject
{
}
