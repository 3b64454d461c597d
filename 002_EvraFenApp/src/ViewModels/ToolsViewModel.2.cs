using System.Collections.ObjectModel;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;
using static EvraFen.App.Localization.UiText;

namespace EvraFen.App.ViewModels;

public sealed partial class ToolsViewModel : ObservableObject, IPage
{
}
