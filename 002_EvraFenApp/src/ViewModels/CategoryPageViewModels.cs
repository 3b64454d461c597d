/*
 * The Debloat and Detox pages: each lists the catalog's tweaks of its own category as planned for
 * this machine, lets the user tick the ones to apply, and applies them through the engine after a
 * confirmation naming each one. The engine checks the edition when it applies; a refusal is shown
 * as the engine worded it. Both reload the machine state afterwards, so the cards show what is now
 * in place.
 */
using System.Collections.ObjectModel;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;

namespace EvraFen.App.ViewModels;

/// <summary>Preinstalled apps that can be removed.</summary>
public sealed class DebloatViewModel(AppEngine engine, IUserInteraction ui, Func<Task> reload)
    : CategoryPage(engine, ui, reload, d => d.IsDebloat), IPage
{
    public const string PageKey = "debloat";

    public string Key => PageKey;
}

/// <summary>Background activity that can be turned off.</summary>
public sealed class DetoxViewModel(AppEngine engine, IUserInteraction ui, Func<Task> reload)
    : CategoryPage(engine, ui, reload, d => d.IsDetox), IPage
{
    public const string PageKey = "detox";

    public string Key => PageKey;
}

/// <summary>The cards of one catalog category and their apply command.</summary>
public abstract class CategoryPage : ObservableObject
{
    private readonly AppEngine _engine;
    private readonly IUserInteraction _ui;
    private readonly Func<Task> _reload;
    private readonly Func<TweakDefinition, bool> _belongs;
    private MachineState? _state;
    private bool _isBusy;

    protected CategoryPage(AppEngine engine, IUserInteraction ui, Func<Task> reload, Func<TweakDefinition, bool> belongs)
    {
        _engine = engine;
        _ui = ui;
        _reload = reload;
        _belongs = belongs;
        ApplyCommand = new AsyncCommand(ApplyAsync, () => !IsBusy && Cards.Any(c => c.IsSelected));
    }

    public ObservableCollection<TweakCardViewModel> Cards { get; } = [];

    public bool IsBusy
    {
        get => _isBusy;
        private set { if (Set(ref _isBusy, value)) ApplyCommand.Refresh(); }
    }

    public AsyncCommand ApplyCommand { get; }

    public void Update(MachineState state)
    {
        _state = state;
        Cards.Clear();
        foreach (var planned in state.Audit.Catalog.Tweaks.Where(t => _belongs(t.Definition)))
            Cards.Add(new TweakCardViewModel(planned, state, _ui, ApplyCommand.Refresh));
        ApplyCommand.Refresh();
    }

    private async Task ApplyAsync()
    {
        if (_state is not { } state)
            return;
        var chosen = Cards.Where(c => c.IsSelected).ToList();
        if (chosen.Count == 0 || !_ui.Confirm(new ConfirmRequest(UiText.Get("Apply.ConfirmTitle"),
                UiText.Format("Apply.ConfirmMessage", chosen.Count), [.. chosen.Select(c => c.Name)],
                UiText.Get("Apply.ConfirmButton"), Destructive: true)))
            return;
        IsBusy = true;
        try
        {
            var parameters = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);
            var plan = await Task.Run(() => _engine.Plan(chosen.Select(c => c.Definition), state.Profile, parameters));
            var report = await Task.Run(() => _engine.Apply(plan));
            _ui.Notify(Celebration.Applied(report));
        }
        catch (Exception ex) when (EngineErrors.Describe(ex) is { } message)
        {
            _ui.ShowMessage(UiText.Get("Apply.RefusedTitle"), message, Tone.Error);
        }
        finally
        {
            IsBusy = false;
        }
        await _reload();
    }
}
