using System.Collections.ObjectModel;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Engine;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

/// <summary>The recovery and restore screen: what a session left unfinished, the settings that drifted, and the tweaks that can be withdrawn — with the revert report as it runs.</summary>
public sealed partial class RestoreViewModel : ObservableObject, IPage
{
}
