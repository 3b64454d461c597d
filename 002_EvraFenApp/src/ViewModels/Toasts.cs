using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.Core.Engine;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

/// <summary>A transient notification - shown in the toast stack, gone after a few seconds.</summary>
/// <param name="Icon">The toast's leading glyph.</param>
public sealed partial record Toast(string Title, string Message, Tone Tone, string Icon = "")
{
    /// <summary>
    /// An empty icon hides the glyph slot.
    /// </summary>
    public bool HasIcon => !string.IsNullOrEmpty(Icon);
}

/// <summary>
/// Toast factories: how the application <i>speaks</i> about what it did, reading the engine's
/// own reports rather than inventing its own verbs.
/// </summary>
public static class Celebration
{
    /// <summary>The result of a pass that writes: in full, partially, or into a no-op.</summary>
    public static Toast Applied(BatchReport report, bool ultra = false)
    {
        int proven = report.Tweaks.Count(t => t.Outcome == TweakOutcome.Committed);
        int skipped = report.Tweaks.Count(t => t.Outcome is TweakOutcome.RolledBack or TweakOutcome.RollbackFailed);
        // Skipped tweaks take precedence: even with some applied, the toast is a warning naming
        // both counts.
        if (skipped > 0)
            return new Toast(UiText.Get("Toast.PartialTitle"),
                UiText.Format("Toast.PartialMessage", proven, skipped), Tone.Warning, "!");
        // Nothing applied and nothing skipped means the pass was a no-op.
        if (proven == 0)
            return new Toast(UiText.Get("Toast.NothingTitle"),
                UiText.Get("Toast.NothingMessage"), Tone.Info, "✓");
        // Each activation is named once, sorted, so the same batch always lists them in the same
        // order.
        var activations = report.Tweaks.Where(t => t.NeedsActivation).Select(t => t.Activation).Distinct()
            .OrderBy(a => a).ToList();
        string detail = activations.Count == 0
            ? UiText.Get("Toast.ActiveNow")
            : UiText.Format("Toast.ActiveAfter", string.Join(", ", activations.Select(DomainText.Activation)));
        return new Toast(
            UiText.Format(ultra ? "Toast.UltraTitle"
                : proven == 1 ? "Toast.AppliedOne" : "Toast.AppliedMany", proven),
            detail, Tone.Success, ultra ? "⚡" : "✓");
    }

    /// <summary>The result of undoing one batch.</summary>
    public static Toast Reverted(RevertReport report)
    {
        int restored = report.Tweaks.Count(t => t.Outcome == TweakOutcome.Reverted);
        int blocked = report.Tweaks.Count(t => t.Outcome == TweakOutcome.RevertFailed);
        // With nothing blocked this is a full revert. A restored count of zero takes the plural
        // form.
        if (blocked == 0)
            return new Toast(UiText.Format(restored == 1 ? "Toast.RevertedOne" : "Toast.RevertedMany", restored),
                UiText.Get("Toast.RevertedMessage"), Tone.Info, "↺");
        return new Toast(UiText.Get("Toast.PartialTitle"),
            UiText.Format("Toast.RevertPartial", restored, blocked), Tone.Warning, "!");
    }

    /// <summary>Asked to apply a batch that is already fully present.</summary>
    public static Toast Perfect() =>
        new(UiText.Get("Celebrate.Title"), UiText.Get("Celebrate.Message"), Tone.Success, "★");
}
