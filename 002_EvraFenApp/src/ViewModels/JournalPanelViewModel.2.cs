using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reflection;
using System.Text.Json.Serialization;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Journaling;

namespace EvraFen.App.ViewModels;


/// <summary>
/// Подвал с последними событиями журнала, не больше <see cref="Capacity"/> строк.
/// Новые записи приходят из потока файлового уведомления и передаются в UI-поток,
/// если он известен.
/// </summary>
public sealed partial class JournalPanelViewModel : ObservableObject
{
}
