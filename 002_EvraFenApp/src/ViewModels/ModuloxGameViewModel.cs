using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;

namespace EvraFen.App.ViewModels;

/// <summary>One row of the library page's Modulox list: a game and its priority tick.</summary>
public sealed partial class ModuloxGameViewModel : ObservableObject
{
}
