/*
 * Builds the hardware-tuning page from each machine-state update. Update stores the state,
 * rebuilds one card per display from the engine's live read, then refreshes or reloads the six
 * tool cards. Each display card is handed ApplyAsync as its callback. Applying runs the mode
 * change off the UI thread, reports the outcome as a toast or a message, and re-reads the displays
 * afterwards whatever happened. Read errors land in Error, which also keeps the empty-state flag
 * false.
 */
using System.Collections.ObjectModel;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Engine;

namespace EvraFen.App.ViewModels;

/// <summary>
/// The hardware-tuning page: one card per display for its modes, plus the
/// memory, timer, QoS, MSI, disk-health and restore-point cards.
/// </summary>
public sealed partial class ToolsViewModel : ObservableObject, IPage
{
    public const string PageKey = "tools";
    private readonly AppEngine _engine;
    private readonly IUserInteraction _ui;

    // The latest machine state, for the display cards and the empty-state
    // check. Null until the first Update.
    private MachineState? _state;

    private bool _isBusy;
    private string? _error;

    /// <summary>One card per display, rebuilt on every refresh.</summary>
    public ObservableCollection<DisplayCardViewModel> Displays { get; } = [];

    public ToolsViewModel(AppEngine engine, IUserInteraction ui,
                          Func<Task>? reload = null)
    {
        _engine = engine;
        _ui = ui;
        // Qos and Msi always receive a callable delegate; without one from the caller, reload does
        // nothing.
        reload ??= () => Task.CompletedTask;

        OpenSettingsCommand = new RelayCommand(() => _ui.OpenUri("ms-settings:display"));

        Memory = new MemoryToolViewModel(engine, ui);
        Timer = new TimerToolViewModel(engine, ui);
        Qos = new QosToolViewModel(engine, ui, reload);
        Msi = new MsiToolViewModel(engine, ui, reload);

        Disks = new DiskHealthToolViewModel(engine);
        RestorePoint = new RestorePointToolViewModel(engine, ui);
    }

    /// <summary>The disk-health card.</summary>
    public DiskHealthToolViewModel Disks { get; }

    /// <summary>The restore-point card.</summary>
    public RestorePointToolViewModel RestorePoint { get; }

    /// <summary>The Memory card.</summary>
    public MemoryToolViewModel Memory { get; }

    /// <summary>The Timer card.</summary>
    public TimerToolViewModel Timer { get; }

    /// <summary>The QoS card.</summary>
    public QosToolViewModel Qos { get; }

    /// <summary>The MSI interrupts card.</summary>
    public MsiToolViewModel Msi { get; }

    public string Key => PageKey;

    public bool IsBusy
    {
        get => _isBusy;
        private set => Set(ref _isBusy, value);
    }

    public string? Error
    {
        get => _error;
        private set => Set(ref _error, value);
    }

    /// <summary>For the empty-state text — <c>false</c> while a read error explains the absence instead.</summary>
    public bool NoDisplay => _state is not null && Error is null && Displays.Count == 0;

    public RelayCommand OpenSettingsCommand { get; }

    public void Update(MachineState? state)
    {
        // Stored before Refresh because Refresh reads the snapshot's display records from it.
        _state = state;
        Refresh();
        Memory.Refresh();
        Timer.Refresh();
        Qos.Update(state);
        Msi.Update(state);
        // Disks and RestorePoint do not read the machine state; they are
        // reloaded on every page refresh.
        Disks.LoadAsync();
        RestorePoint.LoadAsync();
    }

    /// <summary>Re-reads every display from the driver.</summary>
    private void Refresh()
    {
        // Cleared first so a failed read leaves no stale cards. Cards added before an exception in
        // mid-enumeration stay, but the Error set below keeps NoDisplay false.
        Displays.Clear();
        Error = null;

        try
        {
            // With no state or no hardware profile this is empty, so every card gets a null
            // previous record.
            var last = _state?.Profile.Hardware?.Displays ?? [];

            // Cards are numbered from 1 in the order the engine returns them, so the second
            // display read gets 2.
            var i = 1;
            foreach (var (display, modes) in _engine.ReadDisplays())
            {
                // The snapshot's record of the same display, if it has one.
                var last_ = last.FirstOrDefault(d =>
                    d.DeviceName.Equals(display.DeviceName, StringComparison.OrdinalIgnoreCase));

                // Every card receives ApplyAsync, so an apply from any card comes back through
                // this view model.
                Displays.Add(new DisplayCardViewModel(
                    i++, display, modes, last_, ApplyAsync));
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Only InvalidOperationException and Win32Exception become page text; any other
            // exception leaves Refresh and reaches Update's caller.
            Error = ex.Message;
        }

        // Raised by hand because NoDisplay is computed from Displays and Error, and both may have
        // changed.
        Raise(nameof(NoDisplay));
    }

    private async Task ApplyAsync(DisplayCardViewModel card)
    {
        var mode = card.Selected;
        // With no mode selected there is nothing to apply, and IsBusy is never set.
        if (mode is null) return;

        IsBusy = true;
        try
        {
            // Runs on the thread pool so the driver call does not block the UI thread.
            var change = await Task.Run(() => _engine.ChangeDisplay(card.Display.DeviceName, mode));

            var chosen = UiText.Format("Tools.Mode", mode.Width, mode.Height, mode.Hz);
            // Kept names the card and the chosen mode. Reverted quotes change.Before, the mode
            // that was put back. Any other outcome is reported as unchanged, with the chosen mode.
            var toast = change.Outcome switch
            {
                DisplayChangeOutcome.Kept => new Toast(
                    UiText.Format("Tools.KeptTitle", card.Title),
                    chosen, Tone.Success, "▣"),

                // The previous mode was put back.
                DisplayChangeOutcome.Reverted => new Toast(
                    UiText.Get("Tools.RevertedTitle"),
                    UiText.Format("Tools.RevertedMessage", change.Before.Width, change.Before.Height, change.Before.Hz),
                    Tone.Warning, "↺"),

                _ => new Toast(
                    UiText.Get("Tools.UnchangedTitle"),
                    chosen, Tone.Info, "▣"),
            };
            _ui.Notify(toast);
        }
        catch (Exception ex) when (EngineErrors.Describe(ex) is { } refusal)
        {
            // A user-fixable setup problem — spare them a raw trace.
            _ui.ShowMessage(UiText.Get("Tools.RefusedTitle"), refusal, Tone.Error);
        }
        catch (InvalidOperationException ex)
        {
            // The filtered catch above is tried first, so only exceptions that
            // EngineErrors.Describe gives no text for reach here. Exceptions of other types still
            // propagate once finally has run.
            _ui.ShowMessage(UiText.Get("Tools.RefusedTitle"),
                UiText.Format("Tools.DriverRefused", ex.Message), Tone.Error);
        }
        finally
        {
            // Runs on success and on failure alike, so the busy flag cannot stick and the cards
            // end up matching the driver.
            IsBusy = false;
            // Re-read rather than trusting the engine's report: it is the
            // driver's current mode that decides which radio is checked.
            Refresh();
        }
    }
}
