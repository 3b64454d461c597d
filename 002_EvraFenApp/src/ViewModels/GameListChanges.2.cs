/*
 * Compares the user's game selections with the machine state for the priority-boost list and the
 * Modulox session list. It builds readable change lines for confirmation and applies the priority
 * list through the engine. All comparisons use case-insensitive sets, so order and letter case
 * never count as changes. ApplyPriorityAsync checks the names, reverts the active tweak, then
 * plans and applies a new one, passing each engine result to the report callback.
 */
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
internal static class GameListChanges
{
    /// <summary>Совпадают ли наборы без учёта регистра.</summary>
    public static bool SameSet(IEnumerable<string> a, IEnumerable<string> b)
        => a.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(b);

    /// <summary>
    /// A level change counts only when the boost is active and the selection is non-empty; with an
    /// empty selection the tweak is simply removed, so the level is irrelevant.
    /// </summary>
    public static bool PriorityChanged(MachineState state, GameSelections selections)
        => !SameSet(selections.Priority, state.Priority.Executables)
           || (state.Priority.IsActive && selections.Priority.Count > 0 && selections.PriorityLevel != state.Priority.Priority);

    public static bool ModuloxChanged(MachineState state, GameSelections selections)
        => !SameSet(selections.Modulox, state.SessionSettings.Games);

    /// <summary>Сколько значений выбранное и сохранённое не делят.</summary>
    public static int Count(IEnumerable<string> wanted, IEnumerable<string> current)
    {
        // Example: wanted {a, b} against current {B, c} gives 1 (a) + 1 (c) = 2.
        var a = wanted.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var b = current.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return a.Count(e => !b.Contains(e)) + b.Count(e => !a.Contains(e));
    }

    /// <summary>Состав того, что снимется и что встанет, — до подтверждения.</summary>
    public static List<string> Details(MachineState state, GameSelections selections)
    {
        var details = new List<string>();
        // Имя игры, если экзешник ей принадлежит, иначе сам экзешник.
        string Game(string exe) =>
            state.Games.FirstOrDefault(
                    g => g.Executables.Contains(exe, StringComparer.OrdinalIgnoreCase))?.Name
                ?? exe;
        // Adds an "on" line, with game name and exe, for each newly wanted value and an "off"
        // line, with game name only, for each dropped value.
        void List(IEnumerable<string> wanted, IEnumerable<string> current, string on, string off)
        {
            var now = current.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var next = wanted.ToHashSet(StringComparer.OrdinalIgnoreCase);
            details.AddRange(wanted.Where(e => !now.Contains(e)).Select(e => UiText.Format(on, Game(e), e)));
            details.AddRange(current.Where(e => !next.Contains(e)).Select(e => UiText.Format(off, Game(e))));
        }

        List(selections.Priority, state.Priority.Executables, "Library.DetailPriorityOn", "Library.DetailPriorityOff");
        // Same level condition as PriorityChanged, so the details match what counts as a change.
        if (state.Priority.IsActive && selections.Priority.Count > 0 && selections.PriorityLevel != state.Priority.Priority)
        {
            details.Add(UiText.Format("Library.DetailLevel", UiText.Get($"Library.Priority.{selections.PriorityLevel}")));
        }

        List(selections.Modulox, state.SessionSettings.Games, "Library.DetailSessionOn", "Library.DetailSessionOff");
        return details;
    }

    /// <summary>
    /// Снимает прежнее повышение приоритета и, если список не пуст, ставит его заново
    /// для выбранных исполняемых файлов.
    /// </summary>
    public static async Task<bool> ApplyPriorityAsync(AppEngine engine, IUserInteraction ui, MachineState state, GameSelections selections, Action<ReportViewModel> report)
    {
        var catalog = engine.Context.Catalog;
        // Throws when the catalog lacks this tweak.
        var definition = catalog.Find("prio.ifeo.cpu") ?? throw new InvalidOperationException("prio.ifeo.cpu");

        // A name the engine would refuse stops here, before the revert drops the applied list.
        if (selections.Priority.Select(GameSession.GameIssue).FirstOrDefault(i => i is not null) is { } issue)
        {
            ui.ShowMessage(UiText.Get("Library.PriorityRefusedTitle"), DomainText.SessionIssue(issue), Tone.Warning);
            return false;
        }

        // The old list is reverted first; if the revert fails, nothing new is applied, but the
        // report is still shown.
        if (state.Priority.IsActive)
        {
            var revert = await Task.Run(() => engine.Revert(new RevertSelection { Ids = ["prio.ifeo.cpu"] }));
            report(ReportViewModel.FromRevert(revert, catalog));
            if (revert.HasFailures)
            {
                return false;
            }
        }

        // An empty selection means removal only, which has succeeded by this point.
        if (selections.Priority.Count == 0)
        {
            return true;
        }

        // Executables are joined one per line, the form the tweak's template parameter takes.
        var parameters = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal)
        {
            ["prio.ifeo.cpu"] = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["executables"] = string.Join('\n', selections.Priority),
                ["priority"] = selections.PriorityLevel,
            },
        };
        // Engine calls run through Task.Run, off the calling thread.
        var plan = await Task.Run(() => engine.Plan([definition], state.Profile, parameters));
        // If the engine refuses, the previous list has already been reverted, so no boost remains
        // active.
        if (!plan.ToApply.Any())
        {
            // Движок отказал: пользователю показывается причина первого твика плана.
            ui.ShowMessage(UiText.Get("Library.PriorityRefusedTitle"), DomainText.Reason(plan.Tweaks.FirstOrDefault()?.Reason), Tone.Warning);
            return false;
        }
        var result = await Task.Run(() => engine.Apply(plan));
        report(ReportViewModel.FromBatch(result, catalog));
        return !result.HasFailures;
    }
}
