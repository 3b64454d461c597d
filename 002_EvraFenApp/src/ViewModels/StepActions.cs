/*
 * Maps a next-step plan's kind to a localized label key and an action that either navigates the
 * main view model or opens a URI. The result is a NextStep carrying the plan plus the label and
 * command, or null for both when no kind matches.
 */
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;

namespace EvraFen.App.ViewModels;

/// <summary>Wires each re-entry sentence to the command that fulfils it.</summary>
/// <remarks>
/// The sentence lives on the plan (pure domain); the action lives here, because executing it
/// means going somewhere — which only the view model can. Kinds without a safe action return no
/// command, so their sentence stays and the reader is simply sent where to look.
///
/// <para>Tweak and Open open their own surface without changing tabs — the reader asked what was
/// *next*, not to leave where they are.</para>
/// </remarks>
public static class StepActions
{
    public static NextStep Bind(NextStepPlan plan, MainViewModel main, IUserInteraction ui)
    {
        // The switch yields a nullable tuple so that unmatched kinds can produce null instead of
        // throwing.
        var action = plan.Kind switch
        {
            NextStepKind.Journal => ("NextStep.Action.Audit", (Action)(() => main.Navigate("audit"))),
            NextStepKind.Drift => ("NextStep.Action.See", (Action)(() => main.Navigate("restore"))),
            NextStepKind.Optimize => ("NextStep.Action.Optimize", (Action)(() => main.Navigate("optimization"))),
            NextStepKind.Hardware when plan.Tweak is { } id => ("NextStep.Action.Tweak", (Action)(() => main.ShowTweak(id))),
            NextStepKind.Hardware when plan.Uri is { } uri => ("NextStep.Action.Open", (Action)(() => ui.OpenUri(uri))),
            NextStepKind.Hardware => ("NextStep.Action.Audit", (Action)(() => main.Navigate("audit"))),
            NextStepKind.Startup => ("NextStep.Action.See", (Action)(() =>
            {
                // Navigates to the processes screen first, then turns on the startup view on that
                // screen's view model.
                main.Navigate("processes");
                main.Processes.ShowStartup = true;
            })),
            NextStepKind.ReviewGames => ("NextStep.Action.See", (Action)(() => main.Navigate("session"))),
            NextStepKind.Modulox => ("NextStep.Action.Setup", (Action)(() => main.Navigate("session"))),
            NextStepKind.Measure => ("NextStep.Action.Measure", (Action)(() => main.Navigate("benchmark"))),
            NextStepKind.Programs => ("NextStep.Action.See", (Action)(() => main.Navigate("processes"))),
            NextStepKind.Bench => ("NextStep.Action.See", (Action)(() => main.Navigate("benchmark"))),
            _ => ((string, Action)?)null,
        };

        // The var deconstruction pattern fails only when the tuple is null, which means the kind
        // had no arm.
        if (action is not var (key, run))
        {
            // Returns a step with no label or command, so the sentence is shown without a button.
            return new NextStep(plan, null, null);
        }

        // The label is looked up when the step is bound, and the command runs the selected action
        // each time it executes.
        return new NextStep(plan, UiText.Get(key), new RelayCommand(run));
    }
}
