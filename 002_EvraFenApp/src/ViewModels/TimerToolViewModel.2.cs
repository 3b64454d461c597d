using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Abstractions;

using System.Globalization;

namespace EvraFen.App.ViewModels;

/// <summary>Global timer resolution request, toggle-style.</summary>
public sealed partial class TimerToolViewModel : ObservableObject
{
}
