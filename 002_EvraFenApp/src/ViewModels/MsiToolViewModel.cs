/*
 * Turns the audit catalog of the current machine state into one card per MSI tweak family, the GPU
 * and the physical network adapters. Each card shows the detected devices, a status derived from
 * the tweak's pertinence, and an activate or deactivate command. Update must run before either
 * command, because activation reads the stored state. Activation asks for two confirmations, plans
 * this single tweak off the UI thread, and then applies it or reports why it was refused;
 * deactivation reverts the tweak's entries. Once past confirmation, both await the reload callback
 * however they end.
 */
using System.Collections.ObjectModel;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Engine;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

/// <summary>
/// Outil MSI — une carte par périphérique concerné : GPU et interfaces réseau
/// physiques.
/// </summary>
public sealed class MsiToolViewModel : ObservableObject
{
    private readonly AppEngine _engine;
    private readonly IUserInteraction _ui;
    private readonly Func<Task> _reload;
    /// <summary>
    /// Stays unset until Update stores a state. ActivateAsync takes its profile from here.
    /// </summary>
    private MachineState _state = null!;

    /// <summary>
    /// Each id is matched against tweak definition ids in the catalog, and a family with no
    /// matching tweak gets no card.
    /// </summary>
    private static readonly (string Id, string NameKey)[] Families =
    [
        ("input.msi.gpu", "Tools.Msi.Gpu"),
        ("input.msi.nic", "Tools.Msi.Nic"),
    ];

    public MsiToolViewModel(AppEngine engine, IUserInteraction ui, Func<Task> reload)
    {
        _engine = engine;
        _ui = ui;
        _reload = reload;
    }

    public ObservableCollection<MsiDeviceViewModel> Devices { get; } = [];

    public void Update(MachineState state)
    {
        _state = state;
        // The card list is rebuilt from scratch on every update.
        Devices.Clear();

        var snapshot = state.Profile.Hardware;
        foreach (var (id, nameKey) in Families)
        {
            var planned = state.Audit.Catalog.Tweaks.FirstOrDefault(t => t.Definition.Id == id);
            if (planned is null)
            {
                continue;
            }

            // The GPU family lists every GPU name. The other family lists Ethernet and Wi-Fi
            // adapters whose description does not contain "Virtual" in any case. Names are joined
            // with " · ", giving an empty string when there is no hardware snapshot.
            var detected = id == "input.msi.gpu"
                ? string.Join(" · ", snapshot?.Gpus.Select(g => g.Name) ?? [])
                : string.Join(" · ", snapshot?.NetAdapters
                    .Where(n => n.Kind is Core.Model.NetAdapterKind.Ethernet or Core.Model.NetAdapterKind.Wifi
                        && !n.Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase))
                    .Select(n => n.Description) ?? []);
            // Pertinent means MSI is not yet active, so it gets a warning tone. Kinds outside the
            // three listed show the plan's own reason in a faint tone.
            StatusText status = planned.Kind switch
            {
                PertinenceKind.Pertinent => new StatusText(UiText.Get("Tools.Msi.Inactive"), Tone.Warning),
                PertinenceKind.AlreadyOptimal => new StatusText(UiText.Get("Tools.Msi.Active"), Tone.Success),
                PertinenceKind.AlreadyApplied => new StatusText(UiText.Get("Tools.Msi.ActiveByGalroza"), Tone.Success),
                _ => new StatusText(DomainText.Reason(planned.Reason), Tone.Faint),
            };
            // Activate is offered only for Pertinent and deactivate only for AlreadyApplied.
            // AlreadyOptimal and every other kind get neither command.
            Devices.Add(new MsiDeviceViewModel(
                UiText.Get(nameKey),
                detected,
                status,
                planned.Kind == PertinenceKind.Pertinent
                    ? new RelayCommand(() => ActivateAsync(planned.Definition))
                    : null,
                planned.Kind == PertinenceKind.AlreadyApplied
                    ? new RelayCommand(() => DeactivateAsync(planned.Definition))
                    : null));
        }
    }

    private async Task ActivateAsync(Core.Model.TweakDefinition definition)
    {
        // Copies the stored state at the start of the call, so the plan uses the profile held when
        // the command ran.
        var state = _state;
        if (!_ui.Confirm(new ConfirmRequest(
                UiText.Get("Tools.Msi.ConfirmTitle"), UiText.Get("Tools.Msi.Warning"), [definition.Name],
                UiText.Get("Tools.Msi.ActivateButton"))))
        {
            return;
        }
        if (!_ui.Confirm(new ConfirmRequest(
                UiText.Get("Apply.AdvancedTitle"), UiText.Get("Apply.AdvancedMessage"), [definition.Name],
                UiText.Get("Apply.AdvancedButton"), true)))
        {
            return;
        }

        try
        {
            // Plans only this definition against the stored profile with an empty dictionary, on a
            // thread pool thread so the UI stays responsive.
            var plan = await Task.Run(() => _engine.Plan([definition], state.Profile,
                new Dictionary<string, IReadOnlyDictionary<string, string>>(), false));
            // The engine can drop the tweak from ToApply; the first planned tweak's reason is then
            // shown as a refusal, and nothing is applied.
            if (!plan.ToApply.Any())
            {
                _ui.ShowMessage(UiText.Get("Tools.RefusedTitle"),
                    DomainText.Reason(plan.Tweaks.FirstOrDefault()?.Reason), Tone.Warning);
                return;
            }
            var report = await Task.Run(() => _engine.Apply(plan));
            _ui.Notify(Celebration.Applied(report));
        }
        catch (Exception ex) when (EngineErrors.Describe(ex) is { } message)
        {
            _ui.ShowMessage(UiText.Get("Tools.RefusedTitle"), message, Tone.Error);
        }
        finally
        {
            // Runs the reload on every exit from the try, including the refusal return, so the
            // cards reflect the new machine state.
            await _reload();
        }
    }

    /// <summary>
    /// Désactivation : restauration des entrées de ce réglage.
    /// </summary>
    private async Task DeactivateAsync(Core.Model.TweakDefinition definition)
    {
        if (!_ui.Confirm(new ConfirmRequest(
                UiText.Get("Tools.Msi.DeactivateTitle"), UiText.Get("Tools.Msi.DeactivateMessage"), [definition.Name],
                UiText.Get("Tools.Msi.DeactivateButton"))))
        {
            return;
        }
        try
        {
            // The revert selection is limited to this tweak's id, so other applied tweaks are left
            // untouched.
            var report = await Task.Run(() => _engine.Revert(new RevertSelection { Ids = [definition.Id] }));
            _ui.Notify(Celebration.Reverted(report));
        }
        catch (Exception ex) when (EngineErrors.Describe(ex) is { } message)
        {
            _ui.ShowMessage(UiText.Get("Tools.RefusedTitle"), message, Tone.Error);
        }
        finally
        {
            await _reload();
        }
    }
}
