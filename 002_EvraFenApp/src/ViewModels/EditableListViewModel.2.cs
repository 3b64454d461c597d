using System.Collections.ObjectModel;
using System.IO;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;

namespace EvraFen.App.ViewModels;

/// <summary>
/// Нетабличный список со вставкой и удалением: <c>avoidAppList</c> и прежние имена в
/// <c>prio.ifeo.cpu</c>. Новое значение уходит в шаблон одной строкой.
/// </summary>
public sealed partial class EditableListViewModel : ObservableObject
{
}
