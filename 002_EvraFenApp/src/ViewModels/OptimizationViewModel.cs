using System.IO;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Engine;
using EvraFen.Core.Licensing;
using EvraFen.Core.Model;
using EvraFen.Texts;
using System.Collections.ObjectModel;

namespace EvraFen.App.ViewModels;

/// <summary>
/// Page d'optimisation.
///
/// <para>Le score de performance est affiché en tête ; les onglets filtrent les modules par
/// catégorie ; le profil choisi coche les modules conseillés.</para>
/// <para><b>Prévisualiser d'abord.</b> On simule d'abord la séquence, on confirme ensuite, puis
/// le détail paraît pendant le traitement.</para>
/// </summary>
public sealed class OptimizationViewModel : ObservableObject, IPage
{
    public const string PageKey = "optimization";

    private readonly AppEngine _engine;
    private readonly IUserInteraction _ui;
    private readonly Func<Task> _reload;

    private MachineState? _state;
    private ProfileChoice _profile;
    private BatchPlan? _plan;
    private SimulationSummary? _simulation;
    private ReportViewModel? _report;
    private bool _isBusy;
    private string? _busyText;
    private TweakCardViewModel? _focused;
    private bool _updating;
    private bool _showDone;
    private bool _showNotConcerned;
    private string? _allDoneText;
    private bool _showOptional;
    private int? _score;
    private int _hiddenForFormFactor;
    private string _selectionText = string.Empty;
    private string _category = string.Empty;
    private IReadOnlyList<PlannedTweak> _ultraExtras = Array.Empty<PlannedTweak>();

    /// <summary>Modules affichables, triés par catégorie puis par ordre.</summary>
    public ObservableCollection<TweakCardViewModel> Cards { get; } = new();

    /// <summary>Modules encore utiles à appliquer, dans l'onglet courant.</summary>
    public ObservableCollection<TweakCardViewModel> ActiveCards { get; } = new();

    /// <summary>Déjà appliqué, dans les mêmes catégories — repliable, jamais masqué.</summary>
    public ObservableCollection<TweakCardViewModel> DoneCards { get; } = new();

    /// <summary>
    /// Non pertinent pour ce matériel — jamais masqué.
    /// Repliable comme <see cref="DoneCards"/> puisqu'il ne s'agit pas d'une recommandation
    /// active mais d'une information de compatibilité.
    /// </summary>
    public ObservableCollection<TweakCardViewModel> NotConcernedCards { get; } = new();

    /// <summary>Onglets de catégorie, « Tout » compris.</summary>
    public ObservableCollection<TabFilter> Filters { get; } = new();

    public ObservableCollection<ReportLine> Progress { get; } = new();

    public OptimizationViewModel(AppEngine engine, IUserInteraction ui, Func<Task> reload)
    {
        _engine = engine;
        _ui = ui;
        _reload = reload;

        SimulateCommand = new AsyncCommand(SimulateAsync, () => !IsBusy && _state is not null && HasSomethingSelected);
        ApplyCommand = new AsyncCommand(ApplyAsync, () => !IsBusy && _state is not null && HasSomethingSelected);
        ImportCommand = new AsyncCommand(ImportAsync, () => !IsBusy && _state is not null);
        ExportCommand = new AsyncCommand(ExportAsync, () => !IsBusy && Cards.Any(c => c.IsSelected));
        UltraCommand = new RelayCommand(() => IsUltra = true);

        // v13.14 : depuis l'écran de félicitations, l'utilisateur peut ouvrir le catalogue complet.
        OpenLibraryCommand = new RelayCommand(() => Navigate?.Invoke("library"));
    }

    /// <summary>Branché par la coquille : bascule vers le catalogue brut.</summary>
    public Action<string>? Navigate { get; set; }

    /// <summary>The shell's edition gate; cards it does not open are locked.</summary>
    public EditionGate? Gate { get; set; }

    public RelayCommand UltraCommand { get; }
    public RelayCommand OpenLibraryCommand { get; }

    /// <summary>
    /// Rien d'utile à rester : tout ce qui compte est déjà appliqué. Bascule la vue en écran
    /// de félicitations ; les modules optionnels peuvent encore se proposer à part.
    ///
    /// <para>Sous Ultra, un profil conseillé entièrement appliqué reste un écran de travail tant
    /// qu'une mesure Detox ou Debloat attend encore.</para>
    /// </summary>
    public bool IsComplete =>
        AllDoneText is not null && (Profile != ProfileChoice.Ultra || _ultraExtras.Count == 0);

    public bool ShowCards => !IsComplete;

    /// <summary>Affiche la liste des modules optionnels restants.</summary>
    public bool ShowOptional
    {
        get => _showOptional;
        set
        {
            if (Set(ref _showOptional, value))
                Raise(nameof(ShowActiveList));
        }
    }

    /// <summary>Vue complète visible volontairement, ou encore des optimisations à appliquer.</summary>
    public bool ShowActiveList => !IsComplete || ShowOptional;

    public string OptionalHeader => UiText.Format("Optimization.OptionalHeader", ActiveCards.Count);

    /// <summary>Score courant — le même calcul que Bilan.</summary>
    public int? Score => _score;
    /// <summary>
    /// With no score yet, a dash is shown instead of a number.
    /// </summary>
    public string ScoreText => _score?.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? "—";

    /// <summary>Titre de l'écran de félicitations.</summary>
    public string CompleteTitle => UiText.Get(
        _score == 100 ? "Optimization.CompletePerfect" : "Optimization.CompleteMax");

    /// <summary>Texte de l'écran de félicitations.</summary>
    public string CompleteText => _score == 100
        ? UiText.Get("Optimization.CompletePerfectText")
        : UiText.Format("Optimization.CompleteMaxText", ScoreText);

    /// <summary>Ultra n'est pas choisi et ajouterait au moins un module.</summary>
    public bool CanGoUltra => Profile != ProfileChoice.Ultra && _ultraExtras.Count > 0;

    /// <summary>Invitation sous l'écran de félicitations.</summary>
    public string? UltraOffer => CanGoUltra
        ? UiText.Format("Optimization.UltraOffer",
            _ultraExtras.Count(t => t.Definition.IsDetox),
            _ultraExtras.Count(t => t.Definition.IsDebloat))
        : null;

    private void RaiseComplete()
    {
        // Every property read from _score, AllDoneText, Profile or _ultraExtras must be listed
        // here, or the view keeps its old value.
        foreach (var p in new[]
        {
            nameof(IsComplete), nameof(Score), nameof(ShowCards), nameof(ShowActiveList),
            nameof(OptionalHeader), nameof(ScoreText), nameof(CompleteTitle),
            nameof(CompleteText), nameof(CanGoUltra), nameof(UltraOffer)
        })
            Raise(p);
    }

    public string Key => PageKey;

    /// <summary>
    /// Bandeau du catalogue : le facteur de forme de la machine et, s'il y en a, le nombre de
    /// modules écartés parce qu'ils ne concernent pas ce matériel.
    /// </summary>
    public string? FormFactorText
    {
        get
        {
            if (_state is null)
                return null;

            // The resource key is built from the form-factor enum name, so each value needs its
            // own entries.
            if (_state.Profile.FormFactor is { } formFactor)
                return _hiddenForFormFactor != 0
                    ? UiText.Format($"Optimization.FormFactor.{formFactor}", _hiddenForFormFactor)
                    : UiText.Get($"Optimization.FormFactorAll.{formFactor}");

            // Facteur de forme inconnu : on ne dit que le nombre de modules écartés.
            return _hiddenForFormFactor != 0
                ? UiText.Format("Optimization.FormFactor.Unknown", _hiddenForFormFactor)
                : null;
        }
    }

    /// <summary>Nombre de modules écartés parce qu'ils ne concernent pas ce matériel.</summary>
    public int HiddenCount => _hiddenForFormFactor;

    /// <summary>Libellé du profil machine dans la carte Machine.</summary>
    public string FormFactorBadge => _state?.Profile.FormFactor is { } formFactor
        ? UiText.Get($"Optimization.FormFactorBadge.{formFactor}")
        : UiText.Get("Optimization.FormFactorBadge.Unknown");

    /// <summary>Le module ne concerne pas ce matériel.</summary>
    private static bool IsIncompatible(PlannedTweak tweak)
        => tweak.Kind == PertinenceKind.Blocked;

    /// <summary>Bandeau affiché quand tout ce qui concerne ce matériel est déjà appliqué.</summary>
    public string? AllDoneText { get => _allDoneText; private set => Set(ref _allDoneText, value); }

    public bool ShowDone
    {
        get => _showDone;
        set => Set(ref _showDone, value);
    }

    public bool ShowNotConcerned
    {
        get => _showNotConcerned;
        set => Set(ref _showNotConcerned, value);
    }

    public string DoneHeader =>
        UiText.Format("Optimization.DoneHeader", DoneCards.Count);

    public string NotConcernedHeader =>
        UiText.Format("Optimization.NotConcernedHeader", NotConcernedCards.Count);

    /// <summary>Profil choisi ; en changer recoche la sélection.</summary>
    public ProfileChoice Profile
    {
        get => _profile;
        set
        {
            // Changing profile re-ticks from the resolver, which discards manual ticks and any
            // simulated plan.
            if (Set(ref _profile, value))
            {
                Raise(nameof(IsSafe));
                Raise(nameof(IsCompetitive));
                Raise(nameof(IsMax));
                Raise(nameof(IsUltra));
                Raise(nameof(UltraText));
                RaiseComplete();
                PresetSelection();
            }
        }
    }

    /// <summary>
    /// Setting false does nothing. Only the radio that becomes true changes the profile, so
    /// unchecking the old one cannot reset it.
    /// </summary>
    public bool IsSafe { get => Profile == ProfileChoice.Safe; set { if (value) Profile = ProfileChoice.Safe; } }
    public bool IsCompetitive { get => Profile == ProfileChoice.Competitive; set { if (value) Profile = ProfileChoice.Competitive; } }
    public bool IsMax { get => Profile == ProfileChoice.Max; set { if (value) Profile = ProfileChoice.Max; } }
    public bool IsUltra { get => Profile == ProfileChoice.Ultra; set { if (value) Profile = ProfileChoice.Ultra; } }

    /// <summary>Sous-titre d'Ultra, depuis les modules qu'il ajoute réellement.</summary>
    public string? UltraText
    {
        get
        {
            if (Profile != ProfileChoice.Ultra || _state is null)
                return null;

            return _ultraExtras.Count == 0
                ? UiText.Get("Optimization.UltraNothing")
                : UiText.Format("Optimization.UltraText",
                    _ultraExtras.Count(t => t.Definition.IsDetox),
                    _ultraExtras.Count(t => t.Definition.IsDebloat));
        }
    }

    /// <summary>Modules qu'Ultra ajoute exactement au-dessus de Max.</summary>
    public IReadOnlyList<PlannedTweak> UltraExtras => _ultraExtras;

    /// <summary>
    /// Under Ultra with extras, Simulate and Apply stay enabled even with no card ticked.
    /// </summary>
    private bool HasSomethingSelected => Cards.Any(c => c.IsSelected)
        || (Profile == ProfileChoice.Ultra && _ultraExtras.Count > 0);

    public string SelectionText
    {
        get => _selectionText;
        private set => Set(ref _selectionText, value);
    }

    public SimulationSummary? Simulation
    {
        get => _simulation;
        private set => Set(ref _simulation, value);
    }

    public ReportViewModel? Report
    {
        get => _report;
        private set => Set(ref _report, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Busy state gates every command, so each change re-evaluates them.
            if (Set(ref _isBusy, value))
                Refresh();
        }
    }

    public string? BusyText
    {
        get => _busyText;
        private set => Set(ref _busyText, value);
    }

    /// <summary>Carte vers laquelle faire défiler la vue.</summary>
    public TweakCardViewModel? Focused
    {
        get => _focused;
        private set => Set(ref _focused, value);
    }

    public AsyncCommand SimulateCommand { get; }
    public AsyncCommand ApplyCommand { get; }
    public AsyncCommand ImportCommand { get; }
    public AsyncCommand ExportCommand { get; }

    public void Update(MachineState state)
    {
        _state = state;

        // While this flag is set, OnSelectionChanged returns at once. Cards built and ticked
        // during the rebuild do not each clear the plan; the single PresetSelection at the end
        // does it once.
        _updating = true;
        Cards.Clear();

        // v13.14 : on le compte avant de l'écarter. Un module qui sort de la vue parce qu'il
        // ne concerne pas ce matériel doit se voir — sinon une liste plus courte a l'air saine.
        _hiddenForFormFactor = state.Audit.Catalog.Tweaks.Count(t =>
            !t.Definition.IsDetox && !t.Definition.IsDebloat && !t.Definition.IsSession && IsIncompatible(t));

        Raise(nameof(FormFactorText));
        Raise(nameof(FormFactorBadge));
        Raise(nameof(HiddenCount));

        // Les modules propres à Ultra n'apparaissent pas ici (v13.14) : ce sont
        // des Detox/Debloat que seul le profil Ultra ajoute.
        foreach (var tweak in state.Audit.Catalog.Tweaks
            .Where(t => !t.Definition.IsDetox)
            .Where(t => !t.Definition.IsDebloat)
            .Where(t => !t.Definition.IsSession)
            .Where(t => !IsIncompatible(t))
            .OrderBy(t => t.Definition.Category)
            .ThenBy(t => t.Definition.Order)
            .ThenBy(t => t.Definition.Id, StringComparer.Ordinal))
        {
            var card = new TweakCardViewModel(tweak, state, _ui, OnSelectionChanged);
            // A card the edition does not open is locked; asking for it offers the upgrade.
            var locked = Gate is { } gate ? EditionPolicy.FirstLocked(gate.Edition, [tweak.Definition]) : null;
            card.IsLocked = locked is not null;
            card.LockedRequested = () => Gate?.Offer(locked);
            Cards.Add(card);
        }

        // Ultra extras are Detox modules of Major or Breaking severity, or Debloat modules at
        // level Safe or lower, and only those still Useful. They never become cards, so every
        // count must add them separately.
        _ultraExtras = state.Audit.Catalog.Tweaks
            .Where(t => t.Definition.IsDetox || t.Definition.IsDebloat)
            .Where(t => t.Definition.IsDetox
                ? t.Definition.Severity is DetoxSeverity.Security or DetoxSeverity.Harmful
                : t.Definition.DebloatLevel <= DebloatLevel.Light)
            .Where(t => t.Kind == PertinenceKind.Pertinent)
            .ToList();
        // The other properties derived from _ultraExtras are raised later by RaiseComplete.
        Raise(nameof(UltraText));

        BuildFilters();
        ApplyFilter();

        // Section sorts by kind, not by tab, so this reads every card, whatever tab ApplyFilter
        // just applied.
        var activeCards = Cards.Where(c => Section(c) == ActiveCards).ToList();
        var optional = activeCards
            .Where(c => c.Kind == PertinenceKind.NeedsParameter || (c.Kind == PertinenceKind.Pertinent && !c.Definition.AutoProfile))
            .Select(c => c.Name).ToList();

        // AllDoneText stays null while at least one active card is Useful and AutoProfile.
        // Otherwise it lists the remaining optional names, or says all done when there are none.
        // IsComplete depends on it, and RaiseComplete below republishes it.
        AllDoneText = activeCards.Any(c => c.Kind == PertinenceKind.Pertinent && c.Definition.AutoProfile)
            ? null
            : optional.Count == 0
                ? UiText.Get("Optimization.AllDone")
                : UiText.Format("Optimization.AllDoneOptional", string.Join(" · ", optional));

        // v16.4 : le même score que la page Bilan — calcul partagé, pas de divergence.
        _score = ScoreCalculator.Compute(state).Global;
        RaiseComplete();

        _updating = false;
        PresetSelection();
    }

    /// <summary>Positionne le bandeau sur un module, depuis les recommandations.</summary>
    public void Focus(string tweakId)
    {
        var card = Cards.FirstOrDefault(c => c.Id == tweakId);
        if (card is not null)
        {
            // Si le module n'est pas dans l'onglet courant, on le rend visible d'abord.
            if (_category.Length > 0 && card.Definition.Category.ToString() != _category)
                Filters[0].IsSelected = true;

            // v16.5 : un module appliqué vit dans la section repliée ; on la déplie d'office,
            // sans quoi le défilement vise une carte invisible. Sans effet ailleurs.
            card.IsExpanded = true;
            if (DoneCards.Contains(card)) ShowDone = true;
            if (NotConcernedCards.Contains(card)) ShowNotConcerned = true;
        }

        // Setting the card back to null first means the property always changes, so asking to
        // focus the already focused card still raises a notification and the view scrolls again.
        Focused = null;
        Focused = card;
    }

    private void BuildFilters()
    {
        Filters.Clear();
        Filters.Add(new TabFilter(string.Empty, UiText.Get("Filter.All"), OnFilter));

        // Tabs follow the enum order of categories, the same order as the cards.
        foreach (var category in Cards.Select(c => c.Definition.Category).Distinct().Order())
            Filters.Add(new TabFilter(
                category.ToString(),
                DomainText.Category(category).ToUpper(System.Globalization.CultureInfo.CurrentCulture),
                OnFilter));

        // L'onglet choisi en premier reste actif, sur « Tout » s'il a disparu.
        var keep = Filters.FirstOrDefault(f => f.Key == _category) ?? Filters[0];
        keep.Restore();

        // If the previous tab has gone, the filter falls back to All, so ApplyFilter shows every
        // card instead of none.
        if (Filters.All(f => f.Key != _category))
            _category = string.Empty;
    }

    private void OnFilter(TabFilter filter)
    {
        _category = filter.Key;

        foreach (var other in Filters.Where(f => f != filter))
            other.IsSelected = false;

        ApplyFilter();
    }

    private ObservableCollection<TweakCardViewModel> Section(TweakCardViewModel card) =>
        card.Kind switch
        {
            PertinenceKind.AlreadyApplied or PertinenceKind.AlreadyOptimal => DoneCards,
            PertinenceKind.Blocked => NotConcernedCards,
            _ => ActiveCards,
        };

    private void ApplyFilter()
    {
        ActiveCards.Clear();
        DoneCards.Clear();
        NotConcernedCards.Clear();

        foreach (var card in Cards.Where(c => _category.Length == 0 || c.Definition.Category.ToString() == _category))
            Section(card).Add(card);

        Raise(nameof(DoneHeader));
        Raise(nameof(NotConcernedHeader));
    }

    /// <summary>
    /// Recoche exactement le résolveur : <b>mêmes modules, mêmes valeurs</b> qu'au démarrage.
    ///
    /// <para>On coche ce que le résolveur retient pour le profil choisi, sur l'instantané
    /// courant, parmi les modules encore utiles.</para>
    /// </summary>
    private void PresetSelection()
    {
        if (_state is null)
            return;

        // Ultra part de la même base que Max ; ses modules en plus viennent de UltraExtras.
        var kind = Profile switch
        {
            ProfileChoice.Safe => ProfileKind.Safe,
            ProfileChoice.Competitive => ProfileKind.Competitive,
            _ => ProfileKind.Max,
        };

        var resolved = ProfileResolver.Resolve(kind, _engine.Context.Catalog.All, _state.Profile);
        var keep = resolved.Select(t => t.Id).ToHashSet(StringComparer.Ordinal);

        _updating = true;
        foreach (var card in Cards)
            card.IsSelected = card.Kind == PertinenceKind.Pertinent && keep.Contains(card.Id);
        _updating = false;

        OnSelectionChanged();
    }

    private void OnSelectionChanged()
    {
        if (_updating)
            return;

        // Une simulation vaut pour un choix ; la modifier la périme aussitôt.
        _plan = null;
        Simulation = null;

        // v13.14 : l'affichage lit sa mesure dans la simulation ; sans elle, un changement
        // d'interrupteur laissait l'en-tête afficher le plan du choix précédent.
        foreach (var card in Cards.Where(c => c.HasPlannedActions))
        {
            // _state is set here: cards only exist after Update, and each card comes from this
            // same catalog, so First finds it. This resets every card's planned view to the
            // unsimulated state.
            card.SetPlanned(_state!.Audit.Catalog.Tweaks.First(t => t.Definition.Id == card.Id), false);
        }

        var count = Cards.Count(c => c.IsSelected)
            + (Profile == ProfileChoice.Ultra ? _ultraExtras.Count : 0);
        // Both zero and one use the singular key.
        SelectionText = UiText.Format(count <= 1 ? "Optimization.Selected" : "Optimization.SelectedMany", count);

        Refresh();
    }

    /// <summary>
    /// La simulation est un <b>calcul pur</b> : rien n'est appliqué.
    /// Elle produit néanmoins une séquence complète d'actions et de restaurations.
    /// </summary>
    private async Task SimulateAsync()
    {
        // State is captured before the await so the background plan uses the snapshot the
        // selection was built on.
        var state = _state!;
        var selected = Cards.Where(c => c.IsSelected).ToList();
        // Only ticked cards with parameter values get an entry; keys compare ordinally, like card
        // ids.
        var parameters = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);

        foreach (var card in selected)
        {
            var value = card.ParameterValues();
            if (value is not null)
                parameters[card.Id] = value;
        }

        IsBusy = true;
        BusyText = UiText.Get("Optimization.Simulating");
        Report = null;

        try
        {
            // Max and Ultra always ask the plan for a restore point.
            var requireRestorePoint = Profile is ProfileChoice.Max or ProfileChoice.Ultra;

            var selection = selected.Select(c => c.Definition)
                .Concat(Profile == ProfileChoice.Ultra
                    ? _ultraExtras.Select(t => t.Definition)
                    : Array.Empty<TweakDefinition>())
                .ToList();

            var plan = await Task.Run(() => _engine.Plan(selection, state.Profile, parameters, requireRestorePoint));

            // La simulation réévalue ce choix comme l'audit la voit maintenant — y compris
            // l'option déjà appliquée, que l'affichage descend d'un rang.
            foreach (var planned in plan.Tweaks)
                Cards.FirstOrDefault(c => c.Id == planned.Definition.Id)?.SetPlanned(planned, true);

            _plan = plan;
            Simulation = Summarize(plan);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            _ui.ShowMessage(
                UiText.Get("Optimization.SimulationFailed"),
                EngineErrors.Describe(exception) ?? exception.Message,
                Tone.Error);
        }
        finally
        {
            IsBusy = false;
            BusyText = null;
        }
    }

    /// <summary>
    /// Applique la séquence. <b>Point de passage unique</b> : toujours le même
    /// chemin, simulation → confirmation → application.
    /// </summary>
    private async Task ApplyAsync()
    {
        // Appliquer revient à simuler puis demander confirmation — jamais en aveugle.
        if (_plan is null)
        {
            // SimulateAsync sets _plan only on success; after a failure it has already shown the
            // error, so Apply stops silently.
            await SimulateAsync();

            if (_plan is null)
                return;
        }

        // Local copy: the background apply keeps working on this plan even if a card toggle clears
        // _plan during the awaits.
        var plan = _plan;
        var toApply = plan.ToApply.ToList();

        if (toApply.Count == 0)
        {
            _ui.ShowMessage(UiText.Get("Apply.NothingTitle"), UiText.Get("Apply.NothingMessage"), Tone.Info);
            return;
        }

        var details = toApply.Select(t => t.Definition.Activation == Activation.Immediate
            ? t.Definition.Name
            : UiText.Format("Apply.DetailWithActivation", t.Definition.Name, DomainText.Activation(t.Definition.Activation))).ToList();

        var debloat = toApply.Count(t => t.Definition.IsDebloat);
        var request = Profile != ProfileChoice.Ultra
            ? new ConfirmRequest(UiText.Get("Apply.ConfirmTitle"), UiText.Format("Apply.ConfirmMessage", toApply.Count),
                details, UiText.Get("Apply.ConfirmButton"))
            : new ConfirmRequest(UiText.Get("Ultra.ConfirmTitle"),
                UiText.Format("Ultra.ConfirmMessage",
                    toApply.Count(t => !t.Definition.IsDetox && !t.Definition.IsDebloat),
                    toApply.Count(t => t.Definition.IsDetox), debloat),
                [.. UltraDetails(toApply)], UiText.Get("Ultra.ConfirmButton"), debloat > 0);

        if (!_ui.Confirm(request))
            return;

        // Les modules de rang Breaking portent un autre risque que la séquence elle-même :
        // ils se confirment à part, nommément.
        var breaking = toApply.Where(t => t.Definition.Tier == Tier.Advanced).Select(t => t.Definition.Name).ToList();
        if (breaking.Count > 0 && !_ui.Confirm(new ConfirmRequest(
            UiText.Get("Apply.AdvancedTitle"), UiText.Get("Apply.AdvancedMessage"),
            breaking, UiText.Get("Apply.AdvancedButton"), Destructive: true)))
        {
            return;
        }

        IsBusy = true;
        BusyText = UiText.Get("Apply.Busy");
        Progress.Clear();
        Report = null;

        var catalog = _engine.Context.Catalog;
        // Progress is created on the UI thread, so each report is posted back there and may touch
        // the bound Progress collection.
        var progress = new Progress<TweakReport>(r => Progress.Add(ReportViewModel.Line(r, catalog)));

        try
        {
            var batch = await Task.Run(() => _engine.Apply(plan, progress));
            Report = ReportViewModel.FromBatch(batch, catalog);
            _ui.Notify(Celebration.Applied(batch, Profile == ProfileChoice.Ultra));
        }
        catch (Exception exception) when (EngineErrors.Describe(exception) is { } message)
        {
            _ui.ShowMessage(UiText.Get("Apply.RefusedTitle"), message, Tone.Error);
        }
        finally
        {
            IsBusy = false;
            BusyText = null;
        }

        // This runs after a successful or refused apply, but not when either confirmation was
        // declined. Those paths return earlier and keep _plan, so a later Apply skips the new
        // simulation.
        await _reload();
    }

    /// <summary>Détail de la confirmation Ultra, classe par classe.</summary>
    private static IEnumerable<string> UltraDetails(IReadOnlyList<PlannedTweak> toApply)
    {
        foreach (var tweak in toApply.Where(t => !t.Definition.IsDetox && !t.Definition.IsDebloat))
            yield return tweak.Definition.Activation == Activation.Immediate
                ? tweak.Definition.Name
                : UiText.Format("Apply.DetailWithActivation", tweak.Definition.Name, DomainText.Activation(tweak.Definition.Activation));

        foreach (var tweak in toApply.Where(t => t.Definition.IsDetox))
            yield return UiText.Format("Ultra.DetailDetox", tweak.Definition.Name);

        foreach (var tweak in toApply.Where(t => t.Definition.IsDebloat))
            yield return UiText.Format("Ultra.DetailDebloat", tweak.Definition.Name);
    }

    private async Task ImportAsync()
    {
        var path = _ui.AskOpenPath(UiText.Get("Profile.FileFilter"));
        if (path is null)
            return;

        ResolvedProfile resolved;
        try
        {
            resolved = await Task.Run(() => _engine.ImportProfile(path));
        }
        catch (Exception exception) when (exception is ProfileFileException or IOException or UnauthorizedAccessException)
        {
            _ui.ShowMessage(UiText.Get("Profile.ImportTitle"), UiText.Format("Profile.ImportFailed", exception.Message), Tone.Error);
            return;
        }

        // Un profil reste une <i>sélection</i> : on coche ce qui est
        // affichable, on décoche le reste, on applique ensuite si l'on veut.
        var keep = resolved.Tweaks.Select(t => t.Id).ToHashSet(StringComparer.Ordinal);

        _updating = true;
        foreach (var card in Cards)
        {
            // Unlike the preset, import ticks a card whatever its kind, and unticks every card
            // absent from the file.
            card.IsSelected = keep.Contains(card.Id);

            if (resolved.Parameters.TryGetValue(card.Id, out var values))
                card.LoadParameters(values);
        }
        _updating = false;

        OnSelectionChanged();

        // After the loop, a profile entry without a ticked card is one with no displayed card, for
        // example Detox, Debloat, session or incompatible modules.
        var skipped = resolved.Tweaks.Where(t => Cards.FirstOrDefault(c => c.Id == t.Id)?.IsSelected != true)
            .Select(t => t.Name).ToList();

        // Unknown ids are listed first, then known modules that could not be shown.
        var lines = resolved.UnknownIds.Select(id => UiText.Format("Profile.Unknown", id))
            .Concat(skipped.Select(name => UiText.Format("Profile.NotApplicable", name))).ToList();

        if (lines.Count > 0)
        {
            _ui.ShowMessage(UiText.Get("Profile.ImportTitle"), UiText.Format("Profile.ImportPartial", string.Join(Environment.NewLine, lines)), Tone.Warning);
        }
    }

    private async Task ExportAsync()
    {
        var path = _ui.AskSavePath("profil-evrafen.json", UiText.Get("Profile.FileFilter"));
        if (path is null)
            return;

        // Only ticked cards are written; Ultra extras are not cards and never reach the file.
        var entries = Cards.Where(c => c.IsSelected)
            .Select(c => new ProfileEntry(c.Id, c.ParameterValues() ?? new Dictionary<string, string>()))
            .ToList();

        try
        {
            await Task.Run(() => _engine.ExportProfile(path, entries));
            _ui.ShowMessage(UiText.Get("Profile.ExportTitle"), UiText.Format("Profile.Exported", entries.Count, path), Tone.Success);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _ui.ShowMessage(UiText.Get("Profile.ExportTitle"), UiText.Format("Profile.ExportFailed", exception.Message), Tone.Error);
        }
    }

    private static SimulationSummary Summarize(BatchPlan plan)
    {
        var lines = new List<string>();

        // Kinds appear in enum order, one line per kind present.
        foreach (var group in plan.Tweaks.GroupBy(t => t.Kind).OrderBy(g => g.Key))
            lines.Add($"{group.Count()} · {DomainText.Kind(group.Key)}");

        var activations = plan.ToApply
            .Select(t => t.Definition.Activation)
            .Where(a => a != Activation.Immediate)
            .Distinct()
            .ToList();

        if (activations.Count > 0)
            lines.Add(UiText.Format("Optimization.Activations", string.Join(", ", activations.Select(DomainText.Activation))));

        var detox = plan.ToApply.Count(t => t.Definition.IsDetox);
        var debloat = plan.ToApply.Count(t => t.Definition.IsDebloat);

        if (detox + debloat > 0)
            lines.Add(UiText.Format("Ultra.SimulationExtras", detox, debloat));

        // RestorePointRequested only picks which of the two restore-point messages is shown.
        if (plan.RequiresRestorePoint)
            lines.Add(UiText.Get(plan.RestorePointRequested ? "Optimization.MaxRestorePoint" : "Optimization.AdvancedRestorePoint"));

        lines.Add(UiText.Get("Optimization.NothingModified"));

        // The title and the summary count only what will actually be applied, not every planned
        // module.
        var count = plan.ToApply.Count();
        return new SimulationSummary(UiText.Format("Optimization.SimulationTitle", count), lines, count);
    }

    private void Refresh()
    {
        SimulateCommand.Refresh();
        ApplyCommand.Refresh();
        ImportCommand.Refresh();
        ExportCommand.Refresh();
    }
}
