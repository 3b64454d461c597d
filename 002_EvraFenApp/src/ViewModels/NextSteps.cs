/*
 * Turns a read MachineState into an ordered list of suggestions. Each check appends at most one
 * plan, except issue-level findings, which add one plan each. The list keeps the order of the
 * checks: journal, reboot, drift, optimize, hardware, review games, startup, Modulox, measure. All
 * wording comes from UiText or DomainText, and the result is empty when no check matches.
 */
using System.Linq;
using EvraFen.App.Localization;
using EvraFen.App.Services;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

public enum NextStepKind
{
    /// <summary>Read this before anything else.</summary>
    Journal,
    /// <summary>Already applied; finishes the job.</summary>
    Reboot,
    /// <summary>Diverged from what was applied.</summary>
    Drift,
    /// <summary>Tweaks the detected platform favours.</summary>
    Optimize,
    /// <summary>A finding that needs attention.</summary>
    Hardware,
    Reorganize,
    Sequester,
    /// <summary>Startup programs worth removing.</summary>
    Startup,
    /// <summary>Entries that are not games.</summary>
    ReviewGames,
    /// <summary>Games were found but none is set up yet.</summary>
    Modulox,
    /// <summary>Nothing was measured yet: the effect of the same settings varies from one PC to another.</summary>
    Measure,
    /// <summary>Programs running now that weigh on the game.</summary>
    Programs,
    /// <summary>A measurement that tells the cause apart.</summary>
    Bench,
    /// <summary>Advice to follow by hand.</summary>
    Advice,
}

/// <summary>A step the console can already take on its own: what it finds out and the words for showing it.</summary>
public sealed record NextStepPlan(NextStepKind Kind, Tone Tone, string Title, string Detail,
    string? Tweak = null, string? Uri = null);

/// <summary>A <see cref="NextStepPlan"/> with the way to act on it bound.</summary>
public sealed record NextStep(NextStepPlan Plan, string ActionText, System.Windows.Input.ICommand? Command)
{
    public Tone Tone => Plan.Tone;
    public string Title => Plan.Title;
    public string Detail => Plan.Detail;
    /// <summary>
    /// False for hardware steps, whose detail is an empty string, so the view can hide the detail
    /// line.
    /// </summary>
    public bool HasDetail => Plan.Detail.Length > 0;
    public bool HasAction => Command is not null;
}

/// <summary>
/// What to suggest once the machine has been read, kept apart from the screen so it can be
/// checked directly.
/// </summary>
public static class NextSteps
{
    /// <summary>
    /// Below this, the startup screen is pure noise: with a handful of programs there is
    /// nothing to prioritise.
    /// </summary>
    public const int StartupThreshold = 8;

    /// <summary>
    /// Reads only the state and the text tables, so the same state gives the same list in the same
    /// order.
    /// </summary>
    public static IReadOnlyList<NextStepPlan> Plan(MachineState state)
    {
        var audit = state.Audit;
        var result = new List<NextStepPlan>();

        // What went wrong weighs more than anything else: an error masked by an acceptance
        // event would not warn about it.
        if (audit.Notices.FirstOrDefault(n => n.Code is AuditNoticeCode.IncompleteTransactions
            or AuditNoticeCode.JournalTornTail or AuditNoticeCode.JournalCorrupted or AuditNoticeCode.JournalUnsafe) is { } notice)
            result.Add(new NextStepPlan(NextStepKind.Journal, Tone.Error,
                UiText.Get("NextStep.Journal"), DomainText.Notice(notice)));

        // The pending-reboot finding is handled only here; the hardware loop below excludes it, so
        // it never appears twice.
        if (audit.Findings.Any(static f => f.Code == FindingCode.RebootPending))
            result.Add(new NextStepPlan(NextStepKind.Reboot, Tone.Warning,
                UiText.Get("NextStep.Reboot"), UiText.Get("NextStep.RebootDetail")));

        // The text key follows the count: 1 drift uses "NextStep.Drift", while 3 use
        // "NextStep.Drifts" formatted with 3.
        if (audit.Drift.Count > 0)
            result.Add(new NextStepPlan(NextStepKind.Drift, Tone.Warning,
                UiText.Format(audit.Drift.Count == 1 ? "NextStep.Drift" : "NextStep.Drifts", audit.Drift.Count),
                UiText.Get("NextStep.DriftDetail")));

        // A tweak counts only if it is flagged for the automatic profile and judged applicable: 5
        // flagged tweaks of which 2 are applicable give pending 2 and the plural text.
        var pending = audit.Catalog.Tweaks.Count(static t => t.Definition.AutoProfile && t.Kind == PertinenceKind.Pertinent);
        if (pending > 0)
            result.Add(new NextStepPlan(NextStepKind.Optimize, Tone.Accent,
                UiText.Format(pending == 1 ? "NextStep.Optimize" : "NextStep.OptimizeMany", pending),
                UiText.Get("NextStep.OptimizeDetail")));

        // One Warning plan per issue, with no detail. It carries the finding's related tweak and
        // guided URI so the bound step has something to act on.
        foreach (var finding in audit.Findings.Where(static f => f.Level == FindingLevel.Warning
            && f.Code != FindingCode.RebootPending))
        {
            result.Add(new NextStepPlan(NextStepKind.Hardware, Tone.Warning,
                DomainText.Finding(finding), string.Empty,
                Tweak: finding.RelatedTweak, Uri: finding.GuidedUri));
        }

        // Names from session settings and priority executables are merged, filtered, then
        // deduplicated ignoring case. "Foo.exe" in one list and "foo.exe" in the other yield one
        // entry, and the names are joined with ", " into the title.
        var unplayable = state.SessionSettings.Games.Concat(state.Priority.Executables)
            .Where(GameExecutables.IsNotAGame).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (unplayable.Count > 0)
            result.Add(new NextStepPlan(NextStepKind.ReviewGames, Tone.Warning,
                UiText.Format(unplayable.Count == 1 ? "NextStep.ReviewGame" : "NextStep.ReviewGames",
                    string.Join(", ", unplayable)),
                UiText.Get("NextStep.ReviewGameDetail")));

        // No hardware profile gives 0, so no step appears. Only enabled items that StartupManager
        // can switch are counted: exactly 8 triggers the step, 7 does not.
        var active = state.Profile.Hardware?.StartupItems.Count(static i => i.Enabled && StartupManager.CanSwitch(i)) ?? 0;
        if (active >= StartupThreshold)
            result.Add(new NextStepPlan(NextStepKind.Startup, Tone.Info,
                UiText.Format("NextStep.Startup", active),
                UiText.Get("NextStep.StartupDetail")));

        // Suggested only when games were detected and the session settings list none.
        if (state.Games.Count > 0 && state.SessionSettings.Games.Count == 0)
            result.Add(new NextStepPlan(NextStepKind.Modulox, Tone.Info,
                UiText.Get("NextStep.Modulox"), UiText.Get("NextStep.ModuloxDetail")));

        // Whether the same settings help or hinder depends on the PC, and that is only
        // seen with a measurement to hand.
        if (state.BenchRuns.Count == 0)
            result.Add(new NextStepPlan(NextStepKind.Measure, Tone.Info,
                UiText.Get("NextStep.Measure"), UiText.Get("NextStep.MeasureDetail")));

        return result;
    }
}
