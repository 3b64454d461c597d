/*
 * Maps known engine exception types to localized user messages, built from the exception's
 * decision, status or message; any other exception gives null so the caller can handle it another
 * way.
 */
using EvraFen.App.Localization;
using EvraFen.Core.Engine;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

/// <summary>
/// Переводит известные исключения движка в понятные пользователю сообщения;
/// для прочих возвращает <c>null</c>.
/// </summary>
internal static class EngineErrors
{
    public static string? Describe(Exception error)
    {
        // Arms are tested in order by type pattern, so a subclass of a listed exception takes that
        // arm.
        return error switch
        {
            NotElevatedException => UiText.Get("Error.NotElevated"),
            WriteNotAllowedException w => DomainText.WriteDenied(w.Decision),
            RestorePointRequiredException r => DomainText.RestorePointRequired(r.Status),
            EngineLockedException => DomainText.EngineLocked,
            JournalIntegrityException bad => UiText.Format("Error.Journal", bad.Message),
            JournalUnsafeException unsafeJournal => UiText.Format("Error.JournalUnsafe", unsafeJournal.Message),
            _ => null,
        };
    }
}
