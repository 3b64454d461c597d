/*
 * Powers the lag page, which turns a chosen symptom plus device readings into a list of likely
 * causes. Tabs are built from every LagProblem value and map back to Problem through their key.
 * Update supplies the machine state and ReadProgramsAsync adds a two-sample program reading taken
 * on the thread pool. Any change of symptom, state or program reading rebuilds Causes through
 * LagCauses.For and binds each result to actions. Causes stays empty until a non-null state
 * arrives.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Engine;

namespace EvraFen.App.ViewModels;

/// <summary>
/// « Pourquoi ça lag ? » : des symptômes, et les causes tirées de la lecture de l'appareil.
///
/// Une cause n'est proposée que si ses données sont lues.
/// </summary>
public sealed class WhyLagViewModel : ObservableObject, IPage
{
    public const string PageKey = "whylag";

    private readonly AppEngine _engine;
    private readonly MainViewModel _main;
    private readonly IUserInteraction _ui;
    private MachineState _state;
    /// <summary>
    /// Null until a program reading succeeds, and reset to null when one fails.
    /// </summary>
    private TaskManagerView _programs;

    public WhyLagViewModel(AppEngine engine, MainViewModel main, IUserInteraction ui)
    {
        _engine = engine;
        _main = main;
        _ui = ui;

        // Each tab's key is the enum name, so OnProblem can parse it back.
        foreach (var p in System.Enum.GetValues<LagProblem>())
            Problems.Add(new TabFilter(p.ToString(), UiText.Get($"Lag.Problem.{p}"), OnProblem));
        // Enum.GetValues returns values sorted by number, so this restores the tab for the lowest
        // LagProblem; it requires the enum to have at least one value.
        Problems[0].Restore();

        // The command is disabled while a reading runs; IsReading refreshes it.
        RereadCommand = new AsyncCommand(ReadProgramsAsync, () => !IsReading);
    }

    public string Key => PageKey;

    /// <summary>Le symptôme observé par l'utilisateur, choisi par onglets.</summary>
    public ObservableCollection<TabFilter> Problems { get; } = [];

    /// <summary>
    /// Délai entre les deux prises pour comparer un programme. Modifiable par le code :
    /// ce n'est pas un réglage de l'interface.
    /// </summary>
    public TimeSpan ProgramGap { get; set; } = TimeSpan.FromSeconds(1);

    public LagProblem Problem
    {
        get;
        set
        {
            if (Set(ref field, value))
            {
                // Keeps the tab row in step when Problem is set from code; only the tab matching
                // the new value and not already selected is restored.
                foreach (var t in Problems.Where(t => t.Key == value.ToString() && !t.IsSelected))
                    t.Restore();
                Raise(nameof(ProblemHelp));
                Raise(nameof(Limit));
                Rebuild();
            }
        }
    }

    /// <summary>
    /// The help, limit and tab text keys are all built from the enum name, so each LagProblem needs
    /// matching entries.
    /// </summary>
    public string ProblemHelp => UiText.Get($"Lag.ProblemHelp.{Problem}");

    /// <summary>À dire sans détour : ce qu'un logiciel ne peut pas changer doit être dit.</summary>
    public string Limit => UiText.Get($"Lag.Limit.{Problem}");

    public IReadOnlyList<NextStep> Causes
    {
        get;
        private set
        {
            if (Set(ref field, value)) Raise(nameof(IsEmpty));
        }
    } = [];

    /// <summary>
    /// Vrai quand l'appareil a été lu et qu'aucune cause ne ressort pour le symptôme :
    /// un message le dit plutôt que de laisser la page vide.
    /// </summary>
    public bool IsEmpty => _state is not null && Causes.Count == 0;

    public bool IsReading
    {
        get;
        private set
        {
            // Refresh lets the reread button re-evaluate its can-execute state at each change.
            if (Set(ref field, value)) RereadCommand.Refresh();
        }
    }

    public AsyncCommand RereadCommand { get; }

    /// <summary>Appelé à l'entrée de la page, et quand la lecture de l'appareil est à jour.</summary>
    public void Update(MachineState state)
    {
        // Rebuilds with the current program reading; a null state empties Causes and keeps IsEmpty
        // false.
        _state = state;
        Rebuild();
    }

    /// <summary>
    /// Échantillonne les programmes sur deux prises, hors du fil de l'interface; en cas
    /// d'échec, les causes se recalculent sans eux.
    /// </summary>
    public async Task ReadProgramsAsync()
    {
        // Guards direct calls as well, since the method is public and not only reachable through
        // the command.
        if (IsReading) return;
        IsReading = true;
        try
        {
            // Context and gap are taken before Task.Run, so a ProgramGap change during sampling
            // does not affect this reading.
            var context = ProcessesViewModel.ContextFor(_state);
            var gap = ProgramGap;
            _programs = await Task.Run(() => _engine.SamplePrograms(context, gap));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A failed reading drops any earlier result, so causes are recomputed without program
            // data rather than from stale data.
            _programs = null;
        }
        finally
        {
            IsReading = false;
        }
        // Rebuilds after IsReading is cleared, whether the reading succeeded or not.
        Rebuild();
    }

    /// <summary>
    /// Tab keys come from LagProblem names, so the parse always round-trips.
    /// </summary>
    private void OnProblem(TabFilter tab) => Problem = System.Enum.Parse<LagProblem>(tab.Key);

    /// <summary>
    /// Without a state there are no causes; otherwise each cause found for the symptom is bound to
    /// the main view model and the user interaction service.
    /// </summary>
    private void Rebuild() => Causes = _state is null
        ? []
        : [.. LagCauses.For(Problem, _state, _programs).Select(p => StepActions.Bind(p, _main, _ui))];
}
