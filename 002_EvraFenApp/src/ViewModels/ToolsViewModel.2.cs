/*
 * Builds view models for two pages. ToolsViewModel reads the connected displays from the engine
 * and pairs each one with profile hardware data by device name. It applies a chosen display mode
 * on a background task, reports the outcome as a toast and then rebuilds the display cards. It
 * also passes machine state to four sub-tool view models. TweakCardViewModel wraps one planned
 * tweak: it builds badges, validated source links, an optional guided step and parameter view
 * models, then mirrors the plan's kind, status, reason and action lines, calling the owner's
 * change action whenever selection or parameters change.
 */
using System.Collections.ObjectModel;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;
using static EvraFen.App.Localization.UiText;

namespace EvraFen.App.ViewModels;

public sealed class ToolsViewModel : ObservableObject, IPage
{
    public const string PageKey = "tools";

    private readonly AppEngine _engine;
    private readonly IUserInteraction _ui;

    private MachineState? _state;
    private bool _isBusy;
    private string? _error;

    public ObservableCollection<DisplayCardViewModel> Displays { get; } = new();

    public ToolsViewModel(AppEngine engine, IUserInteraction ui, Func<Task>? reload = null)
    {
        _engine = engine;
        _ui = ui;
        // Defaulting to a completed no-op task means the Qos and Msi sub-models can always await
        // reload without a null check.
        reload ??= static () => Task.CompletedTask;
        OpenSettingsCommand = new RelayCommand(() => _ui.OpenUri("ms-settings:display"));
        Memory = new MemoryToolViewModel(engine, ui);
        Timer = new TimerToolViewModel(engine, ui);
        Qos = new QosToolViewModel(engine, ui, reload);
        Msi = new MsiToolViewModel(engine, ui, reload);
    }

    public MemoryToolViewModel Memory { get; }
    public TimerToolViewModel Timer { get; }
    public QosToolViewModel Qos { get; }
    public MsiToolViewModel Msi { get; }
    public string Key => PageKey;

    public bool IsBusy { get => _isBusy; private set => Set(ref _isBusy, value); }

    public string? Error { get => _error; private set => Set(ref _error, value); }

    /// <summary>
    /// True only after Update has supplied a state and the display read succeeded with zero
    /// displays; before the first Update, or after a read error, neither the list nor this message
    /// shows.
    /// </summary>
    public bool NoDisplay => _state is not null && Error is null && Displays.Count == 0;

    public RelayCommand OpenSettingsCommand { get; }

    public void Update(MachineState state)
    {
        _state = state;
        // Displays are rebuilt first; Memory and Timer re-read on their own, while Qos and Msi
        // take the new state directly.
        Refresh();
        Memory.Refresh();
        Timer.Refresh();
        Qos.Update(state);
        Msi.Update(state);
    }

    private void Refresh()
    {
        // Clearing the list and the error before reading means a failed read leaves an empty list
        // with only the new error message.
        Displays.Clear();
        Error = null;
        try
        {
            // Without a state or hardware profile this falls back to an empty array, so every card
            // gets a null match.
            var hardware = _state?.Profile.Hardware?.Displays ?? Array.Empty<DisplayInfo>();
            // Cards are numbered from 1 in the order ReadDisplays yields them, so the second
            // display gets index 2.
            var index = 1;
            foreach (var (display, modes) in _engine.ReadDisplays())
            {
                // Device names are compared case-insensitively, and the first hardware entry wins
                // if several share a name.
                var match = hardware.FirstOrDefault(i => string.Equals(i.DeviceName, display.DeviceName, StringComparison.OrdinalIgnoreCase));
                Displays.Add(new DisplayCardViewModel(index++, display, modes, match, ApplyAsync));
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Only these two exception types are caught here; any other exception from
            // ReadDisplays propagates to the caller of Update.
            Error = ex.Message;
        }

        // NoDisplay is computed, so its change is raised by hand once the list and the error have
        // settled.
        Raise(nameof(NoDisplay));
    }

    private async Task ApplyAsync(DisplayCardViewModel card)
    {
        var mode = card.Selected;
        // Without a selected mode nothing happens and IsBusy is left untouched.
        if (mode is null) return;
        IsBusy = true;
        try
        {
            // The mode change runs on the thread pool so the UI thread stays responsive while the
            // engine switches and possibly reverts the mode.
            var change = await Task.Run(() => _engine.ChangeDisplay(card.Display.DeviceName, mode));
            var requested = Format("Tools.Mode", mode.Width, mode.Height, mode.Hz);
            // A Kept result names the card and the requested mode, a Reverted result reports the
            // restored mode from change.Before, and any other outcome shows the requested mode as
            // an info toast.
            _ui.Notify(change.Outcome switch
            {
                DisplayChangeOutcome.Kept => new Toast(Format("Tools.KeptTitle", card.Title), requested, Tone.Success, "▣"),
                DisplayChangeOutcome.Reverted => new Toast(Get("Tools.RevertedTitle"), Format("Tools.RevertedMessage", change.Before.Width, change.Before.Height, change.Before.Hz), Tone.Warning, "↺"),
                _ => new Toast(Get("Tools.UnchangedTitle"), requested, Tone.Info, "▣"),
            });
        }
        catch (Exception ex) when (EngineErrors.Describe(ex) is { } message)
        {
            // This filter takes any exception that EngineErrors.Describe can put into words; an
            // InvalidOperationException it returns null for falls through to the next handler,
            // which shows the raw message.
            _ui.ShowMessage(Get("Tools.RefusedTitle"), message, Tone.Error);
        }
        catch (InvalidOperationException ex)
        {
            _ui.ShowMessage(Get("Tools.RefusedTitle"), Format("Tools.DriverRefused", ex.Message), Tone.Error);
        }
        finally
        {
            IsBusy = false;
            // Cards are rebuilt even after a failure so the list shows the mode the display
            // actually has; this replaces every card object, including the one passed in.
            Refresh();
        }
    }
}

public sealed record SourceLink(string Text, string Uri, System.Windows.Input.ICommand Open);

public sealed record GuidedStepViewModel(string Steps, string Uri, System.Windows.Input.ICommand Open);

public sealed class TweakCardViewModel : ObservableObject
{
    private readonly Action _changed;
    private PertinenceKind _kind;
    private string? _reason;
    private bool _isSelected;
    private bool _isExpanded;
    private string? _planUnchanged;

    public TweakCardViewModel(PlannedTweak planned, MachineState state, IUserInteraction ui, Action changed)
    {
        _changed = changed;
        Definition = planned.Definition;
        var badges = new List<Badge>();
        // Detox tweaks get a severity badge, in error tone unless None or Info; other tweaks get a
        // tier badge, in success tone only for Safe, plus a Manual badge when AutoProfile is
        // false.
        Badge[] candidates = Definition.IsDetox
            ? [
                new Badge(Texts.DomainText.Severity(Definition.Severity).ToUpper(System.Globalization.CultureInfo.CurrentCulture), Definition.Severity is DetoxSeverity.None or DetoxSeverity.Info ? Tone.Neutral : Tone.Error),
                new Badge(Texts.DomainText.Evidence(Definition.Evidence), Tone.Neutral),
                new Badge(Texts.DomainText.ActivationBadge(Definition.Activation), Tone.Warning),
                new Badge(Texts.DomainText.Status(Definition.Status), Tone.Warning),
            ]
            : [
                new Badge(Texts.DomainText.Tier(Definition.Tier), Definition.Tier == Tier.Safe ? Tone.Success : Tone.Info),
                new Badge(Texts.DomainText.Evidence(Definition.Evidence), Tone.Neutral),
                new Badge(Texts.DomainText.ActivationBadge(Definition.Activation), Tone.Warning),
                new Badge(Texts.DomainText.Status(Definition.Status), Tone.Warning),
                new Badge(Definition.AutoProfile ? string.Empty : Get("Card.Manual"), Tone.Info),
            ];
        // Badges with empty text are dropped, for example the Manual badge of an AutoProfile
        // tweak, whose text is an empty string.
        badges.AddRange(candidates.Where(b => b.Text.Length > 0));
        Badges = badges;
        var links = new List<SourceLink>();
        // Sources that fail SafeUri.TryValidate are left out entirely rather than shown without a
        // link.
        links.AddRange(Definition.Sources
            .Where(s => SafeUri.TryValidate(s, out _))
            .Select(s => new SourceLink(SourceLabel(s), s, new RelayCommand(() => ui.OpenUri(s)))));
        Sources = links;
        // The guided step is kept only when its Uri validates; otherwise Guided is null.
        Guided = Definition.Guided is { } guided && SafeUri.TryValidate(guided.Uri, out _)
            ? new GuidedStepViewModel(guided.Steps, guided.Uri, new RelayCommand(() => ui.OpenUri(guided.Uri)))
            : null;

        var all = new List<ParameterViewModel>();
        all.AddRange(Definition.Parameters.Select(p => ParameterViewModel.Create(Definition, p, state, OnParameterChanged, ui)));
        Parameters = all;

        // This must run before the next line, because IsSelectable reads the Kind set here;
        // simulated false leaves no action lines yet.
        SetPlanned(planned, simulated: false);
        // Assigning the field directly raises no change notification while the card is still being
        // built.
        _isExpanded = IsSelectable || Kind == PertinenceKind.DetoxFound;
    }

    public TweakDefinition Definition { get; }

    public string Id => Definition.Id;

    public string Name => Definition.Name;

    public string CategoryLabel => Texts.DomainText.Category(Definition.Category).ToUpper(System.Globalization.CultureInfo.CurrentCulture);

    public string What => Definition.What;

    public string Why => Definition.Why;

    public string? Tradeoff => Definition.Tradeoff;

    public string? Notes => Definition.Notes;

    public IReadOnlyList<Badge> Badges { get; }

    public IReadOnlyList<SourceLink> Sources { get; }

    public GuidedStepViewModel? Guided { get; }

    public IReadOnlyList<ParameterViewModel> Parameters { get; }

    public PertinenceKind Kind
    {
        get => _kind;
        private set
        {
            // Dependent properties are raised only when the kind actually changes.
            if (!Set(ref _kind, value)) return;
            Raise(nameof(IsSelectable));
            Raise(nameof(IsDone));
            Raise(nameof(Checked));
        }
    }

    public StatusText Status { get; private set => Set(ref field, value); } = new(string.Empty, Tone.Faint);

    public string? Reason { get => _reason; private set => Set(ref _reason, value); }

    public bool IsSelectable => Kind is PertinenceKind.Applicable or PertinenceKind.Custom;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // The value is ANDed with IsSelectable, so setting true on an AlreadyApplied card
            // stores false, and _changed runs only when the stored value changes.
            if (!Set(ref _isSelected, value && IsSelectable)) return;
            Raise(nameof(Checked));
            _changed();
        }
    }

    public bool IsDone => Kind is PertinenceKind.AlreadyApplied or PertinenceKind.AlreadyApplying;

    public bool Checked
    {
        // Done items show as checked without being selected; writing Checked only routes to
        // IsSelected, so unchecking a done card changes nothing.
        get => IsSelected || IsDone;
        set => IsSelected = value;
    }

    public bool IsExpanded { get => _isExpanded; set => Set(ref _isExpanded, value); }

    public IReadOnlyList<ActionLine> PlannedActions { get; private set { if (Set(ref field, value)) Raise(nameof(HasPlannedActions)); } } = Array.Empty<ActionLine>();

    public bool HasPlannedActions => PlannedActions.Count > 0 || _planUnchanged is not null;

    public string? PlanUnchanged { get => _planUnchanged; private set { if (Set(ref _planUnchanged, value)) Raise(nameof(HasPlannedActions)); } }

    public void LoadParameters(IReadOnlyDictionary<string, string?> values)
    {
        foreach (var parameter in Parameters)
            if (values.TryGetValue(parameter.Name, out var stored))
                parameter.Load(stored);
    }

    public IReadOnlyDictionary<string, string?>? ParameterValues()
    {
        var values = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (var parameter in Parameters)
            if (parameter.Value is { } value) values[parameter.Name] = value;
        // Only parameters with a value are included, and an empty result is returned as null
        // rather than an empty dictionary.
        return values.Count == 0 ? null : values;
    }

    public void SetPlanned(PlannedTweak planned, bool simulated)
    {
        Kind = planned.Kind;
        Status = new StatusText(Texts.DomainText.Kind(planned.Kind), Tones.Of(planned.Kind));
        // The reason is hidden when it is null or when its code is ParameterRequired or
        // ParameterInvalid; profile-parameter reasons get the parameter label substituted in.
        Reason = planned.Reason is null or { Code: ReasonCode.ParameterRequired or ReasonCode.ParameterInvalid } ? null : Texts.DomainText.Reason(WithParameterLabel(planned.Reason));
        // Action lines appear only for a simulated plan that will apply; otherwise both the lines
        // and the unchanged count are cleared.
        var actions = simulated && planned.WillApply ? planned.Actions : Array.Empty<PlannedAction>();
        var lines = new List<ActionLine>();
        // For example, 5 actions with 2 satisfied and 1 with an absent target give 2 lines here
        // and an unchanged count of 3 below.
        lines.AddRange(actions.Where(a => !a.Satisfied && !a.TargetAbsent)
            .Select(a => new ActionLine(a.Target, a.CurrentText, a.DesiredText, a.OnPendingPlan ? Get("Plan.PendingPlan") : null, Tone.Neutral)));
        PlannedActions = lines;
        var unchanged = actions.Count(a => a.Satisfied || a.TargetAbsent);
        PlanUnchanged = unchanged == 0 ? null : Format("Plan.Unchanged", unchanged);
    }

    private EvraFen.Core.Model.Reason WithParameterLabel(EvraFen.Core.Model.Reason reason)
    {
        // The first argument, a parameter name, is replaced with the lowercased label of the
        // matching parameter while the rest are kept; with no arguments or no match, the reason is
        // returned unchanged.
        if (reason.Code is ReasonCode.ProfileParameterRequired or ReasonCode.ProfileParameterInvalid && reason.Args.Count > 0
            && Parameters.FirstOrDefault(p => p.Name == reason.Args[0]) is { } parameter)
            return reason with { Args = new List<string>(new[] { parameter.Label.ToLower(System.Globalization.CultureInfo.CurrentCulture) })
                .Concat(reason.Args.Skip(1)).ToList() };
        return reason;
    }

    private void OnParameterChanged()
    {
        // When the last missing parameter gets a value on a selectable, unselected card, the card
        // selects itself, and the IsSelected setter then calls _changed, so the else branch avoids
        // a second call.
        if (!IsSelected && IsSelectable && Parameters.All(p => p.Value is not null))
            IsSelected = true;
        else
            _changed();
    }

    private static string SourceLabel(string uri)
        => Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
            ? parsed.Host.Replace("www.", string.Empty, StringComparison.Ordinal)
            : uri;
}
