/*
 * Turns known engine and licensing exceptions into localized messages, some built from data on the
 * exception. Any other exception gives null, so the caller must handle it another way.
 */
using EvraFen.App.Localization;
using EvraFen.Core.Engine;
using EvraFen.Core.Licensing;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

/// <summary>
/// Engine refusals are expected outcomes, not crashes.
/// Known ones map to a readable message; anything else yields null.
/// </summary>
internal static partial class EngineErrors
{
    /// <summary>
    /// The feature name is looked up under the text key "Edition.Feature." followed by the string
    /// form of e.Feature.
    /// </summary>
    public static string? Describe(Exception error) => error switch
    {
        NotElevatedException => UiText.Get("Error.NotElevated"),
        WriteNotAllowedException w => DomainText.WriteDenied(w.Decision),
        RestorePointRequiredException r => DomainText.RestorePointRequired(r.Status),
        EngineLockedException => DomainText.EngineLocked,
        JournalIntegrityException j => UiText.Format("Error.Journal", j.Message),
        JournalUnsafeException j => UiText.Format("Error.JournalUnsafe", j.Message),
        EditionLockedException e => UiText.Format(
            "Edition.LockedError", UiText.Get($"Edition.Feature.{e.Feature}")),
        _ => null,
    };
}
