using EvraFen.App.Localization;
using EvraFen.App.Services;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Engine;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

/// <summary>
/// Сравнение выбранного с текущим состоянием и применение для двух списков игр —
/// повышения приоритета и Modulox.
/// </summary>
internal static partial class GameListChanges
{
}
