/*
 * Builds one tuning card from a planned tweak: badges, checked source links, an optional guided
 * step and parameter editors, then the status, reason and planned-action lines through SetPlanned.
 * Selection, locking and parameter edits are funnelled into the _changed callback supplied by the
 * owner. The constructor must build Parameters before its first SetPlanned call, because
 * WithParameterLabel looks parameters up by name. Kind drives IsSelectable, IsDone and Checked, so
 * every state update goes through SetPlanned rather than setting those pieces separately.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

/// <summary>
/// Une carte d'optimisation. Déjà fait et Non tentable sont cochés et grisés.
/// </summary>
public sealed class TweakCardViewModel : ObservableObject
{
    /// <summary>
    /// Owner callback, run when the selection actually flips or when a parameter edit does not
    /// change the selection.
    /// </summary>
    private readonly System.Action _changed;

    public TweakCardViewModel(
        PlannedTweak planned,
        MachineState state,
        IUserInteraction ui,
        System.Action changed)
    {
        _changed = changed;
        Definition = planned.Definition;

        var d = Definition;
        // Detox cards lead with the upper-cased severity, in the danger tone for Critical or
        // Important. Other cards lead with the tier, info for Core and warning otherwise, and end
        // with a "manual" badge whose text is empty for AutoProfile cards.
        var badges = d.IsDetox
            ? new[]
            {
                new Badge(DomainText.Severity(d.Severity).ToUpper(CultureInfo.CurrentCulture),
                    d.Severity is DetoxSeverity.Security or DetoxSeverity.Harmful ? Tone.Danger : Tone.Info),
                new Badge(DomainText.Evidence(d.Evidence)),
                new Badge(DomainText.ActivationBadge(d.Activation), Tone.Warning),
                new Badge(DomainText.Status(d.Status), Tone.Warning),
            }
            : new[]
            {
                new Badge(DomainText.Tier(d.Tier), d.Tier == Tier.Safe ? Tone.Info : Tone.Warning),
                new Badge(DomainText.Evidence(d.Evidence)),
                new Badge(DomainText.ActivationBadge(d.Activation), Tone.Warning),
                new Badge(DomainText.Status(d.Status), Tone.Warning),
                new Badge(d.AutoProfile ? string.Empty : UiText.Get("Card.Manual"), Tone.Info),
            };
        // Empty-text badges are dropped, so an AutoProfile card shows four badges instead of five,
        // as does any badge whose localized text is empty.
        Badges = [.. badges.Where(b => b.Text.Length > 0)];

        // Sources that fail SafeUri.TryValidate are silently skipped, so a card may list fewer
        // links than the definition holds; each command opens exactly the string it was built
        // from.
        Sources = [.. d.Sources
            .Where(s => SafeUri.TryValidate(s, out _))
            .Select(s => new SourceLink(
                SourceLabel(s),
                s,
                new RelayCommand(() => ui.OpenUri(s))))];

        // Guided stays null when the definition has no guided step or its Uri fails validation.
        Guided = d.Guided is { } g && SafeUri.TryValidate(g.Uri, out _)
            ? new GuidedStepViewModel(g.Steps, g.Uri, new RelayCommand(() => ui.OpenUri(g.Uri)))
            : null;

        // Each parameter editor reports edits back through OnParameterChanged.
        Parameters = [.. d.Parameters.Select(p => ParameterViewModel.Create(d, p, state, OnParameterChanged, ui))];

        // With simulated false no action lines are built, so PlannedActions starts empty and
        // PlanUnchanged null; Kind must be set here before the expansion default below reads
        // IsSelectable.
        SetPlanned(planned, simulated: false);
        // Ce qui est déjà fait ou hors de portée se referme : le détail technique reste
        // une action volontaire.
        _isExpanded = IsSelectable || Kind is PertinenceKind.NeedsParameter;
    }

    public TweakDefinition Definition { get; }
    public string Id => Definition.Id;
    public string Name => Definition.Name;
    public string CategoryLabel => DomainText.Category(Definition.Category).ToUpper(CultureInfo.CurrentCulture);
    public string What => Definition.What;
    public string Why => Definition.Why;
    public string Tradeoff => Definition.Tradeoff;
    public string Notes => Definition.Notes;
    public IReadOnlyList<Badge> Badges { get; }
    public IReadOnlyList<SourceLink> Sources { get; }
    public GuidedStepViewModel Guided { get; }
    public IReadOnlyList<ParameterViewModel> Parameters { get; }

    /// <summary>
    /// Dependents are raised only when the value really changes; IsSelectable, IsDone and Checked
    /// are all computed from Kind.
    /// </summary>
    public PertinenceKind Kind
    {
        get;
        private set
        {
            if (Set(ref field, value))
            {
                Raise(nameof(IsSelectable));
                Raise(nameof(IsDone));
                Raise(nameof(Checked));
            }
        }
    }

    public StatusText Status
    {
        get;
        private set => Set(ref field, value);
    } = new(string.Empty, Tone.Faint);

    public string Reason
    {
        get;
        private set => Set(ref field, value);
    }

    public bool IsSelectable => Kind is PertinenceKind.Pertinent or PertinenceKind.NeedsParameter;

    private bool _isSelected;
    /// <summary>
    /// While locked, a request to tick is refused: Checked is re-raised so the bound box snaps
    /// back, and LockedRequested lets the owner ask for an unlock. Otherwise the stored value is
    /// value &amp;&amp; IsSelectable, so ticking an AlreadyApplied card stores false, Set reports
    /// no change and _changed is not called.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (value && IsLocked)
            {
                Raise(nameof(Checked)); // …et la case redevient vide malgré le geste.
                LockedRequested?.Invoke();
                return;
            }
            if (Set(ref _isSelected, value && IsSelectable))
            {
                Raise(nameof(Checked));
                _changed();
            }
        }
    }

    /// <summary>
    /// Verrouille la carte : cocher demande le déverrouillage, et le verrou décoche
    /// une carte déjà sélectionnée.
    /// </summary>
    public bool IsLocked
    {
        get;
        set
        {
            // Locking clears the field directly and raises the bindings, without calling _changed;
            // unlocking never reselects.
            if (Set(ref field, value) && value && _isSelected)
            {
                _isSelected = false;
                Raise(nameof(IsSelected));
                Raise(nameof(Checked));
            }
        }
    }
    public System.Action LockedRequested { get; set; }

    private RelayCommand _unlockCommand;
    /// <summary>
    /// Created on first access and reused, so the view always binds the same instance.
    /// </summary>
    public RelayCommand UnlockCommand =>
        _unlockCommand ??= new RelayCommand(() => LockedRequested?.Invoke());

    public bool IsDone => Kind is PertinenceKind.AlreadyApplied or PertinenceKind.AlreadyOptimal;
    /// <summary>
    /// Done cards read as ticked even though IsSelected is false; writing goes through IsSelected,
    /// which refuses non-selectable cards.
    /// </summary>
    public bool Checked
    {
        get => IsSelected || IsDone;
        set => IsSelected = value;
    }

    // Le détail : ce que la commande changerait, au vu des valeurs déjà lues.
    private bool _isExpanded;
    public bool IsExpanded
    {
        get => _isExpanded;
        set => Set(ref _isExpanded, value);
    }

    private IReadOnlyList<ActionLine> _plannedActions = [];
    public IReadOnlyList<ActionLine> PlannedActions
    {
        get => _plannedActions;
        private set
        {
            if (Set(ref _plannedActions, value)) Raise(nameof(HasPlannedActions));
        }
    }
    /// <summary>
    /// Both PlannedActions and PlanUnchanged raise this, since either one alone makes the detail
    /// non-empty.
    /// </summary>
    public bool HasPlannedActions => PlannedActions.Count > 0 || PlanUnchanged is not null;

    /// <summary>
    /// Only parameters whose name appears in the dictionary are loaded; others keep their value and
    /// extra keys are ignored.
    /// </summary>
    public void LoadParameters(IReadOnlyDictionary<string, string> values)
    {
        foreach (var p in Parameters)
            if (values.TryGetValue(p.Name, out var v)) p.Load(v);
    }

    /// <summary>
    /// Parameters without a value are left out, and null is returned instead of an empty dictionary
    /// when none has one.
    /// </summary>
    public IReadOnlyDictionary<string, string> ParameterValues()
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var p in Parameters)
            if (p.Value is { } value) values[p.Name] = value;
        return values.Count == 0 ? null : values;
    }

    /// <summary>
    /// Reason stays null when the planned reason is null or its code is Applicable or
    /// AlreadyApplied; any other reason is localized after its parameter name is swapped for the
    /// label.
    /// </summary>
    public void SetPlanned(PlannedTweak planned, bool simulated)
    {
        Kind = planned.Kind;
        Status = new StatusText(DomainText.Kind(planned.Kind), Tones.Of(planned.Kind));
        Reason = planned.Reason is { Code: not (ReasonCode.AlreadyOptimal or ReasonCode.AlreadyApplied) }
            ? DomainText.Reason(WithParameterLabel(planned.Reason))
            : null;

        // Action lines are shown only for a simulated plan that will apply; otherwise the list and
        // the unchanged count both come out empty.
        var actions = simulated && planned.WillApply ? planned.Actions : [];
        // Masquées : les cibles déjà conformes ou absentes; le décompte ci-dessous les résume.
        PlannedActions = [.. actions.Where(a => !a.Satisfied && !a.TargetAbsent)
            .Select(a => new ActionLine(a.Target, a.CurrentText, a.DesiredText,
                a.OnPendingPlan ? UiText.Get("Plan.PendingPlan") : null))];

        // For example, five actions with two satisfied and one whose target is absent give two
        // listed lines and a count of three.
        var unchanged = actions.Count(a => a.Satisfied || a.TargetAbsent);
        PlanUnchanged = unchanged == 0
            ? null
            : UiText.Format("Plan.Unchanged", unchanged);
    }

    /// <summary>Décompte des cibles déjà conformes, sous le listing.</summary>
    public string PlanUnchanged
    {
        get;
        private set
        {
            if (Set(ref field, value)) Raise(nameof(HasPlannedActions));
        }
    }


    /// <summary>
    /// Porte le libellé du paramètre de la raison : le moteur ne manipule que des noms de
    /// clé.
    /// </summary>
    private Reason WithParameterLabel(Reason reason)
    {
        // Only the two codes that name a parameter are rewritten, and only when Args has a first
        // element to hold that name.
        if (reason.Code is not (ReasonCode.ParameterInvalid or ReasonCode.ParameterRequired)
            || reason.Args.Count == 0)
            return reason;

        // If no parameter carries that name, the reason is returned untouched; otherwise the first
        // arg becomes the lower-cased label and the remaining args are kept in order.
        var parameter = Parameters.FirstOrDefault(p => p.Name == reason.Args[0]);
        return parameter is null
            ? reason
            : reason with { Args = [parameter.Label.ToLower(CultureInfo.CurrentCulture),
                .. reason.Args.Skip(1)] };
    }

    /// <summary>Valeur saisie : la sélection suit, l'état du tweak change, le plan se reconstruit.</summary>
    private void OnParameterChanged()
    {
        // Changer un niveau est un choix d'action : sur une carte cochable déjà
        // complète, la carte rejoint le plan sans qu'il faille savoir où se trouve la case.
        if (!IsSelected && IsSelectable && !IsLocked
            && Parameters.All(p => p.Value is not null))
            IsSelected = true;
        else
            _changed();
    }

    private static string SourceLabel(string uri) =>
        System.Uri.TryCreate(uri, System.UriKind.Absolute, out var u) ? u.Host.Replace("www.", "", System.StringComparison.Ordinal) : uri;
}
