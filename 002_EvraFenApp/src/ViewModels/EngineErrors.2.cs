using EvraFen.App.Localization;
using EvraFen.Core.Engine;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

/// <summary>
/// Переводит известные исключения движка в понятные пользователю сообщения;
/// для прочих возвращает <c>null</c>.
/// </summary>
internal static partial class EngineErrors
{
}
