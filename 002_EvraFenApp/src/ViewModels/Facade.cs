/*
 * Builds the display models for the report of an applied batch or a revert. FromBatch and
 * FromRevert both go through From, which turns recovered and regular tweak reports into lines with
 * Line and counts finished tweaks for the summary. FromBatch also appends the restore point text.
 * Tones maps finding levels, pertinence kinds and revert predictions to display tones.
 */
using EvraFen.Core.Abstractions;
using EvraFen.Core.Engine;

namespace EvraFen.App.ViewModels;

/// <summary>Resultat de l'application d'un lot ou d'une restauration.</summary>
public sealed record ReportViewModel(string Title, IReadOnlyList<ReportLine> Lines, string Summary)
{
    public static ReportViewModel FromBatch(BatchReport report, ITweakLookup catalog)
    {
        var vm = From(Localization.UiText.Format("Report.ApplyTitle", report.BatchId), report.Recovery, report.Tweaks, catalog);
        // The restore point line is added to the summary only when the report carries one;
        // otherwise the view model is returned unchanged.
        return report.RestorePoint is { } rp
            ? vm with { Summary = vm.Summary + Environment.NewLine + Texts.DomainText.RestorePoint(rp) }
            : vm;
    }

    public static ReportViewModel FromRevert(RevertReport report, ITweakLookup catalog) =>
        From(Localization.UiText.Format("Report.RevertTitle", report.BatchId), report.Recovery, report.Tweaks, catalog);

    /// <summary>Ligne de compte-rendu d'un tweak.</summary>
    public static ReportLine Line(TweakReport tweak, ITweakLookup catalog)
    {
        // A missing After value is shown as "?". A "not-confirmed" error becomes localized text.
        // For a Guided action, the error is expected to start with "guided:", and only the rest is
        // put into the message: "guided:xyz" gives "xyz". Applied, reverted and already-desired
        // actions are faint, and all others are neutral.
        var actions = tweak.Actions.Select(a => new ActionLine(
            a.Target, a.Before, a.After ?? "?",
            a.Error switch
            {
                "not-confirmed" => Texts.DomainText.NotConfirmed,
                not null when a.Outcome == ActionOutcome.Guided =>
                    Localization.UiText.Format("Report.GuidedRevert", a.Error["guided:".Length..]),
                _ => a.Error,
            },
            a.Outcome is ActionOutcome.Applied or ActionOutcome.Reverted or ActionOutcome.AlreadyDesired
                ? Tone.Faint : Tone.Neutral)).ToList();

        // The activation note appears only when activation is not immediate and the tweak was
        // committed or reverted; in every other case it is null.
        var activation = tweak.Activation is not Core.Model.Activation.Immediate
            && tweak.Outcome is TweakOutcome.Committed or TweakOutcome.Reverted
                ? Localization.UiText.Format("Report.Activation", Texts.DomainText.Activation(tweak.Activation))
                : null;

        return new ReportLine(tweak.TweakId,
            catalog.Find(tweak.TweakId)?.Name ?? tweak.TweakId,
            new StatusText(Texts.DomainText.Outcome(tweak.Outcome), OutcomeTone(tweak.Outcome)),
            actions, activation,
            tweak.Error == "not-confirmed" ? Texts.DomainText.NotConfirmed : tweak.Error);
    }

    /// <summary>
    /// Any outcome not listed here, including unknown values, gets the Error tone.
    /// </summary>
    public static Tone OutcomeTone(TweakOutcome outcome) => outcome switch
    {
        TweakOutcome.Committed or TweakOutcome.Reverted => Tone.Success,
        TweakOutcome.AlreadyOptimal => Tone.Faint,
        TweakOutcome.RolledBack => Tone.Warning,
        _ => Tone.Error,
    };

    private static ReportViewModel From(string title, RecoveryReport recovery, IReadOnlyList<TweakReport> tweaks, ITweakLookup catalog)
    {
        // Recovered reports come first in the lines but are left out of the summary counts.
        var lines = recovery.Recovered.Concat(tweaks)
            .Select(t => Line(t, catalog)).ToList();
        // Only Committed, Reverted and AlreadyOptimal count as done, and every other tweak counts
        // as not done. For example, 5 tweaks with 3 done give the counts 3 and 2.
        var done = tweaks.Count(t => t.Outcome is TweakOutcome.Committed or TweakOutcome.Reverted
            or TweakOutcome.AlreadyOptimal);
        return new ReportViewModel(title, lines,
            Localization.UiText.Format("Report.Summary", done, tweaks.Count - done));
    }
}

/// <summary>Une ligne du compte-rendu : outcome + actions detaillees.</summary>
public sealed partial record ReportLine;

public sealed partial record ActionLine;

/// <summary>Libelles et tons des rapports - mappages presentation purs.</summary>
internal static class Tones
{
    /// <summary>
    /// Any level not listed here maps to Info.
    /// </summary>
    public static Tone Of(FindingLevel level) => level switch
    {
        FindingLevel.Ok => Tone.Success,
        FindingLevel.Warning => Tone.Warning,
        FindingLevel.NotMeasured => Tone.Faint,
        _ => Tone.Info,
    };

    public static Tone Of(PertinenceKind kind) => kind switch
    {
        PertinenceKind.Pertinent => Tone.Accent,
        PertinenceKind.AlreadyApplied or PertinenceKind.AlreadyOptimal => Tone.Success,
        PertinenceKind.Blocked => Tone.Error,
        PertinenceKind.NeedsParameter or PertinenceKind.Guided => Tone.Info,
        _ => Tone.Faint,
    };

    public static Tone Of(RevertPrediction prediction) => prediction switch
    {
        RevertPrediction.WillRestore => Tone.Success,
        RevertPrediction.Unreadable => Tone.Warning,
        _ => Tone.Faint,
    };
}
