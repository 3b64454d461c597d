using EvraFen.App.Mvvm;
using EvraFen.Core.Model;

namespace EvraFen.App.ViewModels;

/// <summary>One row of the pause list: a tweak the person can pause while a protected program runs.</summary>
public sealed partial class PausableTweakViewModel : ObservableObject
{
}
