/*
 * Compares game selections with the machine's applied state, ignoring case. It reports whether the
 * priority or session lists changed and how many executables differ, and builds the lines shown
 * for confirmation. ApplyPriorityAsync first reverts an active CPU-priority tweak. It then plans
 * the tweak again with the selected executables and level and applies it. Engine calls run on the
 * thread pool, and each revert or apply result goes to the report callback.
 */
using System.Runtime.Versioning;
using EvraFen.App.Localization;
using EvraFen.App.Services;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

[SupportedOSPlatform("windows")]
internal static partial class GameListChanges
{
    /// <summary>
    /// SetEquals uses the case-insensitive comparer of the set built from a, so {"A.exe"} equals
    /// {"a.exe"}, and duplicates in either list are ignored.
    /// </summary>
    public static bool SameSet(IEnumerable<string> a, IEnumerable<string> b) =>
        a.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(b);

    /// <summary>
    /// A different level counts only while priority is active and games are selected. A level
    /// change alone with an empty selection is not a change.
    /// </summary>
    public static bool PriorityChanged(MachineState state, GameSelections selections) =>
        !SameSet(selections.Priority, state.Priority.Executables)
        || (state.Priority.IsActive && selections.Priority.Count > 0
            && selections.PriorityLevel != state.Priority.Priority);

    public static bool ModuloxChanged(MachineState state, GameSelections selections) =>
        !SameSet(selections.Modulox, state.SessionSettings.Games);

    /// <summary>
    /// Size of the symmetric difference. Wanted {a,b} against current {b,c} gives 1 + 1 = 2.
    /// </summary>
    public static int Count(IEnumerable<string> wanted, IEnumerable<string> current)
    {
        var want = wanted.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var has = current.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return want.Count(e => !has.Contains(e)) + has.Count(e => !want.Contains(e));
    }

    /// Exact list of what will happen, for the confirmation.
    public static List<string> Details(MachineState state, GameSelections selections)
    {
        var details = new List<string>();
        Describe(selections.Priority, state.Priority.Executables,
            "Library.DetailPriorityOn", "Library.DetailPriorityOff");
        if (state.Priority.IsActive && selections.Priority.Count > 0
            && selections.PriorityLevel != state.Priority.Priority)
        {
            details.Add(UiText.Format("Library.DetailLevel",
                UiText.Get("Library.Priority." + selections.PriorityLevel)));
        }

        Describe(selections.Modulox, state.SessionSettings.Games,
            "Library.DetailSessionOn", "Library.DetailSessionOff");
        return details;

        // Adds an "on" line, with game name and executable, for each wanted entry not applied yet.
        // Adds an "off" line, with game name only, for each applied entry no longer wanted. GameOf
        // falls back to the executable when no known game lists it.
        void Describe(IEnumerable<string> wanted, IEnumerable<string> current, string on, string off)
        {
            var now = current.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var next = wanted.ToHashSet(StringComparer.OrdinalIgnoreCase);
            string GameOf(string exe) =>
                state.Games.FirstOrDefault(g => g.Executables.Contains(exe, StringComparer.OrdinalIgnoreCase))
                          ?.Name ?? exe;
            details.AddRange(wanted.Where(e => !now.Contains(e)).Select(e => UiText.Format(on, GameOf(e), e)));
            details.AddRange(current.Where(e => !next.Contains(e)).Select(e => UiText.Format(off, GameOf(e))));
        }
    }

    public static async Task<bool> ApplyPriorityAsync(
        AppEngine engine, IUserInteraction ui, MachineState state, GameSelections selections,
        Action<ReportViewModel> report)
    {
        var catalog = engine.Context.Catalog;
        var definition = catalog.Find("prio.ifeo.cpu")
            ?? throw new InvalidOperationException("prio.ifeo.cpu");
        // A name the engine would refuse stops here, before the revert drops the applied list.
        if (selections.Priority.Select(GameSession.GameIssue).FirstOrDefault(i => i is not null) is { } issue)
        {
            ui.ShowMessage(UiText.Get("Library.PriorityRefusedTitle"), DomainText.SessionIssue(issue), Tone.Warning);
            return false;
        }

        // An active tweak is reverted first, so the new plan starts from the unapplied
        // state and its report is sent even if the apply later fails.
        if (state.Priority.IsActive)
        {
            var revert = await Task.Run(() => engine.Revert(
                new RevertSelection { Ids = ["prio.ifeo.cpu"] }));
            report(ReportViewModel.FromRevert(revert, catalog));
            if (revert.HasFailures)
            {
                return false;
            }
        }

        // An empty selection means only the revert was wanted, which counts as success.
        if (selections.Priority.Count == 0)
        {
            return true;
        }

        var parameters = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal)
        {
            ["prio.ifeo.cpu"] = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["executables"] = string.Join('\n', selections.Priority),
                ["priority"] = selections.PriorityLevel,
            },
        };
        var plan = await Task.Run(() =>
            engine.Plan([definition], state.Profile, parameters));
        // An empty plan means the engine refused. The reason of the first planned tweak is shown,
        // which may be null, and false is returned.
        if (!plan.ToApply.Any())
        {
            ui.ShowMessage(UiText.Get("Library.PriorityRefusedTitle"),
                DomainText.Reason(plan.Tweaks.FirstOrDefault()?.Reason), Tone.Warning);
            return false;
        }

        var batch = await Task.Run(() => engine.Apply(plan));
        report(ReportViewModel.FromBatch(batch, catalog));
        return !batch.HasFailures;
    }
}
