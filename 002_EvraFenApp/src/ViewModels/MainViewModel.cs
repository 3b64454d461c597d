using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Engine;
using EvraFen.Core.Licensing;

namespace EvraFen.App.ViewModels;

/// <summary>
/// Navigation du shell. <c>SelectedNav</c> porte la page courante ; chaque page est un
/// ViewModel de la liste <c>Navigation</c>, que la sidebar détaille en groupes.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    private readonly AppEngine _engine;
    private NavItem _selected;
    private bool _isLoading;
    private string? _loadError;
    private MachineState? _state;
    private OnboardingViewModel? _onboarding;
    private bool _loadedOnce;
    private readonly IReadOnlyList<NavItem> _pages;
    private readonly KeygenAccess? _keygen;
    private readonly IUserInteraction _ui;
    private readonly GameSelections _selections = new GameSelections();

    /// <summary>
    /// La page Clé, gardée hors sidebar : l'entrée n'existe pas tant que personne n'est
    /// identifié, et n'apparaît pas parmi les pages libres (elle a sa propre entrée).
    /// </summary>
    public KeygenViewModel? Keygen { get; }
    private NavItem? _keygenItem;

    /// <summary>
    /// Badge de session : <c>ROOT</c> ou <c>SUDO</c> selon le rôle ; aucun badge sinon.
    /// </summary>
    public string? RoleBadge => _keygen?.Role switch
    {
        KeygenRole.Publisher => "ROOT",
        KeygenRole.Reseller => "SUDO",
        _ => null,
    };

    /// <summary>Vrai tant que la session n'est pas identifiée : le connecteur existe.</summary>
    public bool CanUnlockKeygen => _keygen is not null && _keygen.Session is null;
    public RelayCommand UnlockKeygenCommand { get; }

    /// <summary>
    /// Changement de session : l'édition et la navigation sont recalculées ; une session
    /// ouverte mène à la page Clé.
    /// </summary>
    private void OnKeygenChanged()
    {
        UpdateEdition(LicenseProvider?.Invoke());
        RebuildNavigation();
        if (_keygen?.Session is not null && _keygenItem is not null)
            SelectedNav = _keygenItem;
        else if (!Navigation.Contains(SelectedNav))
            SelectedNav = Navigation[0];
        Raise(nameof(RoleBadge));
        Raise(nameof(CanUnlockKeygen));
        UnlockKeygenCommand.Refresh();
    }

    /// <param name="restoreOnly">
    /// Mode désinstalleur : aucune session de clé, seule la page de restauration.
    /// </param>
    public MainViewModel(AppEngine engine, IUserInteraction ui, JournalTail? journalTail = null, bool restoreOnly = false, KeygenAccess? keygen = null)
    {
        _engine = engine;
        _ui = ui;
        _keygen = restoreOnly ? null : keygen;
        IsRestoreOnly = restoreOnly;
        Optimization = new OptimizationViewModel(engine, ui, ReloadAsync);
        Restore = new RestoreViewModel(engine, ui, ReloadAsync);
        Benchmark = new BenchmarkViewModel(engine, ui, ReloadAsync);
        Detox = new DetoxViewModel(engine, ui, ReloadAsync);
        Debloat = new DebloatViewModel(engine, ui, ReloadAsync);
        Session = new SessionViewModel(engine, ui, ReloadAsync, _selections);
        Placebos = new PlaceboViewModel(ui);
        Library = new LibraryViewModel(engine, ui, ReloadAsync, Navigate, _selections);
        Cleaner = new CleanerViewModel(engine, ui);
        Tools = new ToolsViewModel(engine, ui, ReloadAsync);
        Processes = new ProcessesViewModel(engine, ui, ReloadAsync) { Gate = Gate };
        Optimization.Navigate = Navigate;
        Optimization.Gate = Gate;
        Gate.UpgradeRequested += RequestUpgrade;
        Dashboard = new DashboardViewModel(this, journalTail, ui);
        Audit = new AuditViewModel(this, ui);
        WhyLag = new WhyLagViewModel(engine, this, ui);
        Intelect = new IntelectViewModel(this, ui);

        _pages =
        [
            new NavItem("dashboard", UiText.Get("Nav.Dashboard"), "Icon.Dashboard", Dashboard),
            new NavItem("audit", UiText.Get("Nav.Audit"), "Icon.Audit", Audit),
            new NavItem("optimization", UiText.Get("Nav.Optimization"), "Icon.Optimization", Optimization),
            new NavItem("intelect", UiText.Get("Nav.Intelect"), "Icon.Intelect", Intelect),
            new NavItem("debloat", UiText.Get("Nav.Debloat"), "Icon.Debloat", Debloat)
                { Feature = EditionFeature.Debloat },
            new NavItem("detox", UiText.Get("Nav.Detox"), "Icon.Detox", Detox)
                { Feature = EditionFeature.Detox },
            new NavItem("cleaner", UiText.Get("Nav.Cleaner"), "Icon.Cleaner", Cleaner)
                { Feature = EditionFeature.Cleaner },
            new NavItem("whylag", UiText.Get("Nav.WhyLag"), "Icon.WhyLag", WhyLag),
            new NavItem("library", UiText.Get("Nav.Library"), "Icon.Library", Library),
            new NavItem("session", UiText.Get("Nav.Session"), "Icon.Session", Session),
            new NavItem("processes", UiText.Get("Nav.Processes"), "Icon.Processes", Processes),
            new NavItem("tools", UiText.Get("Nav.Tools"), "Icon.Tools", Tools)
                { Feature = EditionFeature.Tools },
            new NavItem("benchmark", UiText.Get("Nav.Benchmark"), "Icon.Benchmark", Benchmark),
            new NavItem("placebos", UiText.Get("Nav.Placebos"), "Icon.Placebo", Placebos),
            new NavItem("restore", UiText.Get("Nav.Restore"), "Icon.Restore", Restore),
        ];

        OptimizeGroup = new NavGroup("optimize", UiText.Get("Nav.Group.Optimize"),
            "Icon.Optimization", expanded: true, Open, KeepGroup);
        GameGroup = new NavGroup("game", UiText.Get("Nav.Group.Game"),
            "Icon.Game", expanded: true, Open, KeepGroup);
        OtherGroup = new NavGroup("other", UiText.Get("Nav.Group.Other"),
            "Icon.Tools", expanded: false, Open, KeepGroup);
        OpenNavCommand = new RelayCommand(item => { if (item is NavItem n) Open(n); });

        if (restoreOnly)
        {
            // Désinstalleur : une seule page, pas de bloc épinglé, pas de clé.
            var pages = new List<NavItem>();
            pages.AddRange(_pages.Where(n => n.Key == "restore"));
            _pages = pages;
        }

        if (_keygen is not null)
        {
            Keygen = new KeygenViewModel(_keygen, ui);
            _keygenItem = new NavItem("keygen", UiText.Get("Nav.Keygen"), "Icon.Keygen", Keygen);
            _keygen.Changed += OnKeygenChanged;
        }

        RebuildNavigation();
        _selected = Navigation[0];
        // Chaque groupe suit la page sélectionnée.
        foreach (var group in Groups)
            group.Follow(_selected);

        Palette = new CommandPaletteViewModel(PaletteItems);

        RefreshCommand = new AsyncCommand(ReloadAsync, () => !IsLoading);
        UnlockKeygenCommand = new RelayCommand(() => ui.ShowIdentity(new IdentityViewModel(_keygen!, ui)),
            () => _keygen is { Session: null });
    }

    /// <summary>
    /// Licence courante. Sans fournisseur (tests, prévisualisation), <see cref="RefreshLicense"/>
    /// ne fait rien et l'édition reste celle par défaut.
    /// </summary>
    public Func<LicenseInfo?>? LicenseProvider { get; set; }

    /// <summary>
    /// Heures restantes d'une licence de test ; nul pour les autres licences.
    /// </summary>
    public int? LicenseHoursLeft { get; private set; }

    /// <summary>
    /// Texte de la puce de licence : jours restants, heures restantes (test), dernier jour,
    /// perpétuelle ou absence de licence.
    /// </summary>
    public string? LicenseText
    {
        get;
        private set => Set(ref field, value);
    }

    /// <summary>
    /// Vrai sans licence ou quand il reste peu de temps — style « avertissement » sur la puce :
    /// <c>≤ 3 jours</c>, ou pour un test <c>≤ <see cref="TestWarningHours"/> heures</c>.
    /// </summary>
    public bool LicenseWarning
    {
        get;
        private set => Set(ref field, value);
    }

    /// <summary>Seuil du toast d'expiration : à ce nombre de jours restants ou en dessous, on prévient (au lancement).</summary>
    public const int ExpiryWarningDays = 3;
    public int? LicenseDaysLeft { get; private set; }

    /// <summary>
    /// Seuil en heures pour une licence de test : à ce nombre d'heures restantes ou en
    /// dessous, on prévient.
    /// </summary>
    public const int TestWarningHours = 12;

    public event Action? RenewKeyRequested;

    private RelayCommand? _renewKeyCommand;

    /// <summary>
    /// Renouveler la clé : en test, c'est l'offre d'achat qui est proposée ; sinon, la boîte
    /// de dialogue de prolongation.
    /// </summary>
    public RelayCommand RenewKeyCommand => _renewKeyCommand ??= new RelayCommand(() =>
    {
        if (Gate.IsTest) RequestUpgrade(null);
        else RenewKeyRequested?.Invoke();
    });

    private bool _motionOn = true;

    /// <summary>
    /// Animations — défaut ON. Préférence persistée via <see cref="Settings"/> ; sans store,
    /// la valeur par défaut est conservée.
    /// </summary>
    public bool MotionOn
    {
        get => _motionOn;
        private set
        {
            Set(ref _motionOn, value);
            Raise(nameof(MotionTip));
        }
    }

    /// <summary>Info-bulle du bouton de rail : dit l'état courant, pas l'action.</summary>
    public string MotionTip => UiText.Get(MotionOn ? "Shell.Motion.On" : "Shell.Motion.Off");

    private RelayCommand? _toggleMotionCommand;

    public RelayCommand ToggleMotionCommand => _toggleMotionCommand ??= new RelayCommand(() =>
    {
        MotionOn = !MotionOn;
        Settings?.Set("motion_off", !MotionOn);
    });

    /// <summary>
    /// Relit le fournisseur de licence : heures et jours restants, texte et avertissement de
    /// la puce, puis l'édition appliquée par le <see cref="EditionGate"/>.
    /// </summary>
    public void RefreshLicense()
    {
        if (LicenseProvider is null) return;
        var info = LicenseProvider();

        LicenseHoursLeft = info is { Edition: LicenseEdition.Test, ExpiresAt: { } at }
            ? Math.Max(0, (int)Math.Ceiling((at - Now()).TotalHours))
            : null;
        LicenseDaysLeft = info is null || info.IsLifetime || info.Edition != LicenseEdition.Full
            ? null
            : info.ExpiresOn.DayNumber - Today().DayNumber;

        LicenseText = info switch
        {
            null => UiText.Get("Shell.License.None"),
            { Edition: LicenseEdition.Test } => UiText.Format("Shell.License.TestHours", LicenseHoursLeft ?? 0),
            { IsLifetime: true } => UiText.Get("Shell.License.Lifetime"),
            _ when LicenseDaysLeft is <= 1 => UiText.Get("Shell.License.LastDay"),
            _ => UiText.Format("Shell.License.Days", LicenseDaysLeft ?? 0),
        };

        LicenseWarning = info is null
            || LicenseDaysLeft is <= ExpiryWarningDays
            || LicenseHoursLeft is <= TestWarningHours;
        UpdateEdition(info);
    }

    private void UpdateEdition(LicenseInfo? info)
    {
        var edition = _keygen?.Session is not null
            ? LicenseEdition.Full
            : info?.Edition ?? LicenseEdition.Full;
        if (edition == Gate.Edition)
            return;
        Gate.Edition = edition;
        RebuildNavigation();
        var current = Navigation.FirstOrDefault(n => n.Key == SelectedNav.Key);
        if (current is { IsLocked: false }) SelectedNav = current;
        else SelectedNav = Navigation[0];
        if (State is not null) Optimization.Update(State);
    }

    /// <summary>
    /// Demande d'upgrade depuis une fonctionnalité verrouillée : la boîte de dialogue de choix.
    /// « J'ai déjà une clé » redirige vers la boîte de prolongation existante.
    /// </summary>
    public void RequestUpgrade(EditionFeature? feature)
    {
        var choice = _ui.ShowUpgrade(new UpgradeViewModel(feature));
        switch (choice)
        {
            case UpgradeChoice.Buy:
                _ui.OpenUri(UpgradeViewModel.ShopUrl);
                break;
            case UpgradeChoice.HaveKey:
                RenewKeyRequested?.Invoke();
                break;
        }
    }

    /// <summary>
    /// Navigation vers une page : verrouillée → offre d'upgrade contextuelle, sinon route.
    /// </summary>
    public void Open(NavItem item)
    {
        if (item.IsLocked)
        {
            Gate.Offer(item.Feature);
            return;
        }
        SelectedNav = item;
    }

    private void WarnExpiry()
    {
        if (LicenseDaysLeft is { } days and <= ExpiryWarningDays)
            Toasts.Show(new Toast(
                UiText.Get("Shell.ExpirySoonTitle"),
                UiText.Format("Shell.ExpirySoon", Math.Max(1, days)),
                Tone.Warning, "⏳"));
        else if (LicenseHoursLeft is { } hours and <= TestWarningHours)
            Toasts.Show(new Toast(
                UiText.Get("Shell.ExpirySoonTitle"),
                UiText.Format("Shell.TestEndsSoon", Math.Max(1, hours)),
                Tone.Warning, "⏳"));
    }

    /// <summary>
    /// Reconstruit les pages (verrouillées selon l'édition), les groupes du rail, la sidebar
    /// et la liste de navigation.
    /// </summary>
    private void RebuildNavigation()
    {
        var pages = _pages.Select(p => p with { IsLocked = p.Feature is { } f && !EditionPolicy.Allows(Gate.Edition, f) }).ToList();
        NavItem? page(string key) => pages.FirstOrDefault(p => p.Key == key);

        OptimizeGroup.Header = page("optimization")!;
        OptimizeGroup.Items = new List<NavItem>(OptimizePages.Select(page).OfType<NavItem>());
        GameGroup.Items = new List<NavItem>(GamePages.Select(page).OfType<NavItem>());
        OtherGroup.Items = new List<NavItem>(OtherPages.Select(page).OfType<NavItem>());

        var keygen = _keygenItem is not null && _keygen?.Session is not null ? _keygenItem : null;

        if (IsRestoreOnly)
        {
            Sidebar = pages.ToArray();
            PinnedNav = null;
        }
        else
        {
            var roots = new List<object>();
            // La Clé ne rejoint la sidebar qu'identifié, en tête de la liste fixe.
            if (keygen is not null)
                roots.Add(keygen);
            roots.AddRange(new[] { page("dashboard")!, page("audit")! }.OfType<NavItem>());
            roots.Add(OptimizeGroup);
            roots.Add(GameGroup);
            roots.Add(OtherGroup);
            Sidebar = roots;
            PinnedNav = page("restore");
        }

        Navigation = keygen is not null ? [keygen, .. pages] : pages;
    }

    private void KeepGroup(NavGroup group)
        => Settings?.Set(UiSettingsStore.NavOpen(group.Key), group.IsExpanded);

    public IReadOnlyList<NavGroup> Groups => [OptimizeGroup, GameGroup, OtherGroup];

    /// <summary>Groupe Optimiser : recommandations, debloat, detox et nettoyage.</summary>
    public NavGroup OptimizeGroup { get; }

    /// <summary>Groupe Jouer : diagnostic du lag, bibliothèque des jeux et session.</summary>
    public NavGroup GameGroup { get; }

    /// <summary>Groupe Autres : processus, outils, benchmark et placebos, replié par défaut.</summary>
    public NavGroup OtherGroup { get; }

    private IReadOnlyList<object> _sidebar = Array.Empty<object>();

    /// <summary>
    /// Contenu du rail : entrées fixes en tête, groupes ensuite, Restore épinglé en pied.
    /// Le <c>DataTemplate</c> route sur le type — <see cref="NavItem"/> ou <see cref="NavGroup"/>.
    /// </summary>
    public IReadOnlyList<object> Sidebar
    {
        get => _sidebar;
        private set => Set(ref _sidebar, value);
    }

    /// <summary>
    /// Page épinglée au pied du rail, hors groupes. Nulle en mode désinstalleur.
    /// </summary>
    private NavItem? _pinnedNav;
    public NavItem? PinnedNav
    {
        get => _pinnedNav;
        private set => Set(ref _pinnedNav, value);
    }

    public RelayCommand OpenNavCommand { get; }

    public bool IsRestoreOnly { get; }
    public DashboardViewModel Dashboard { get; }
    public AuditViewModel Audit { get; }
    public OptimizationViewModel Optimization { get; }

    /// <summary>Page « Pourquoi ça lag ? ».</summary>
    public WhyLagViewModel WhyLag { get; }

    /// <summary>Recommandations personnalisées.</summary>
    public IntelectViewModel Intelect { get; }
    public RestoreViewModel Restore { get; }
    public BenchmarkViewModel Benchmark { get; }
    public DetoxViewModel Detox { get; }
    public DebloatViewModel Debloat { get; }
    public SessionViewModel Session { get; }
    public PlaceboViewModel Placebos { get; }
    public LibraryViewModel Library { get; }
    public ToolsViewModel Tools { get; }
    public CleanerViewModel Cleaner { get; }
    public ProcessesViewModel Processes { get; }

    /// <summary>Palette de commandes — pages, actions du dashboard, réglage d'une astuce.</summary>
    public CommandPaletteViewModel Palette { get; }

    /// <summary>Mots-clés ajoutés au libellé pour matcher la recherche (table des pages).</summary>
    private static string PageKeywords(string key)
        => UiText.Has($"Palette.Keywords.{key}")
            ? UiText.Get($"Palette.Keywords.{key}") : string.Empty;

    /// <summary>
    /// Fournisseur de la palette : pages → actions du dashboard → réglage des astuces.
    /// Calculé à l'ouverture à partir de <see cref="State"/> — jamais d'état périmé.
    /// </summary>
    private IReadOnlyList<PaletteItem> PaletteItems()
    {
        var items = new List<PaletteItem>();
        foreach (var n in Navigation)
            items.Add(new PaletteItem(n.Label,
                UiText.Get(n.IsLocked ? "Palette.PageLocked" : "Palette.Page"),
                n.Icon, PaletteKind.Page, () => Open(n), PageKeywords(n.Key)));

        if (IsRestoreOnly)   // Aucun réglage : le mode reste à sa page.
            return items;

        // Raccourcis du dashboard — les mêmes routes que ses boutons : la simulation vit
        // dans la page Optimisation, pas dans un autre chemin de code.
        void AddAction(string title, string icon, Action run, string keywords = "")
            => items.Add(new PaletteItem(UiText.Get(title), UiText.Get("Palette.Action"),
                icon, PaletteKind.Action, run, keywords.Length == 0 ? string.Empty : UiText.Get(keywords)));
        AddAction("Palette.Simulate", "Icon.Optimization", () => _ = SimulateAsync(), "Palette.Keywords.Simulate");
        AddAction("Dashboard.CopyConfig", "Icon.Copy", () => Dashboard.CopyConfigCommand.Execute(null), "Palette.Keywords.Config");
        AddAction("Dashboard.Share", "Icon.Share", () => Dashboard.ShareCommand.Execute(null), "Palette.Keywords.Share");
        AddAction("Palette.Startup", "Icon.Processes", () => { Navigate("processes"); Processes.ShowStartup = true; }, "Palette.Keywords.Startup");
        AddAction("Palette.RestorePoint", "Icon.Restore", () => Navigate("tools"), "Palette.Keywords.RestorePoint");
        AddAction("Palette.Disks", "Icon.Tools", () => Navigate("tools"), "Palette.Keywords.Disks");
        AddAction("Palette.NewKey", "Icon.Keygen", () => RenewKeyCommand.Execute(null), "Palette.Keywords.NewKey");
        AddAction("Palette.Tour", "Icon.Help", () => StartTour(), "Palette.Keywords.Tour");

        // Une entrée par astuce du catalogue audité. Seul le libellé est localisé —
        // l'identifiant, stable, reste en mot-clé.
        foreach (var planned in (State?.Audit.Catalog.Tweaks ?? Array.Empty<PlannedTweak>()))
        {
            var d = planned.Definition;
            Action? run =
                d.IsDebloat ? () => Navigate("debloat")
                : d.IsDetox ? () => Navigate("detox")
                : d.IsSession ? () => Navigate("session")
                : () => ShowTweak(d.Id);
            items.Add(new PaletteItem(d.Name, Texts.DomainText.Category(d.Category),
                "Icon.Optimization", PaletteKind.Tweak, run!, d.Id));
        }
        return items;
    }

    private static readonly string[] OptimizePages = ["intelect", "debloat", "detox", "cleaner"];
    private static readonly string[] GamePages = ["whylag", "library", "session"];
    private static readonly string[] OtherPages = ["processes", "tools", "benchmark", "placebos"];

    /// <summary>
    /// Déclenchée quand le score global passe de &lt; 100 à 100 : la célébration de la
    /// complétion, jouée une fois ici plutôt que sur chaque vue.
    /// </summary>
    public event Action? Celebrate;

    /// <summary>
    /// Premier chargement de l'état réussi — déclenché une seule fois.
    /// </summary>
    public event Action? FirstLoaded;

    /// <summary>
    /// Préférences d'interface persistées — animations, groupes du rail déployés.
    /// <c>null</c> ⇒ valeurs par défaut.
    /// </summary>
    public UiSettingsStore? Settings
    {
        get => _settings;
        set
        {
            _settings = value;
            // Les animations inversent la valeur stockée (clé négative) : absence = ON.
            MotionOn = value?.Get("motion_off") != true;
            foreach (var group in Groups)
            {
                if (value?.Get(UiSettingsStore.NavOpen(group.Key)) is { } open)
                    group.IsExpanded = open;
                group.Follow(SelectedNav);
            }
        }
    }

    private UiSettingsStore? _settings;
    private TourViewModel? _tour;
    private RelayCommand? _tourCommand;

    /// <summary>
    /// Onboarding affiché (premier lancement ou MODULOX) ; nul quand aucun n'est ouvert.
    /// </summary>
    public OnboardingViewModel? Onboarding
    {
        get => _onboarding;
        private set => Set(ref _onboarding, value);
    }

    /// <summary>
    /// Premier lancement uniquement : le texte de bienvenue avec la version et la ligne
    /// machine ; la tournée guidée suit sa fermeture.
    /// </summary>
    public bool ShowFirstLaunch()
    {
        var settings = Settings;
        if (settings is null || Onboarding is not null || State is not { } state || settings.Has("first_launch"))
            return false;
        var onboarding = new OnboardingViewModel(OnboardingKind.FirstLaunch,
            OnboardingViewModel.LaunchText(Version), UiText.Get("Onboarding.Launch.Button"), PcLine(state),
            () => Task.CompletedTask);
        Open(onboarding);
        onboarding.Closed += () => ShowTourOnce();
        settings.Set("first_launch");
        return true;
    }

    /// <summary>Tournée guidée : taskbar → pages → onglets Optimisation.</summary>
    public TourViewModel? Tour
    {
        get => _tour;
        private set => Set(ref _tour, value);
    }

    public string TourTip => UiText.Get("Palette.Tour");

    public RelayCommand TourCommand => _tourCommand ??= new RelayCommand(
        () => StartTour(), () => !IsRestoreOnly);

    /// <summary>
    /// Lance la tournée complète, relançable à la demande. La palette se ferme d'abord.
    /// </summary>
    public bool StartTour()
    {
        if (IsRestoreOnly || Tour is not null || Onboarding is not null)
            return false;
        Palette.Close();
        var tour = new TourViewModel(TourViewModel.MainSteps(), Navigate);
        tour.Closed += () =>
        {
            if (ReferenceEquals(Tour, tour))
                Tour = null;
        };
        Tour = tour;
        Settings?.Set("tour_done");
        return true;
    }

    /// <summary>
    /// Lance la tournée une seule fois : état chargé et tournée pas encore faite.
    /// </summary>
    public bool ShowTourOnce()
    {
        var settings = Settings;
        return settings is not null && State is not null && !settings.Has("tour_done") && StartTour();
    }

    /// <summary>
    /// Une fois, quand Session est ouverte : l'explication de MODULOX, avec l'installation
    /// de l'agent en action. Le flag est écrit dès l'affichage.
    /// </summary>
    public bool ShowModuloxOnboarding()
    {
        var settings = Settings;
        if (settings is null || Onboarding is not null || settings.Has("modulox_onboarded"))
            return false;
        Open(new OnboardingViewModel(OnboardingKind.Modulox,
            UiText.Get("Onboarding.Modulox.Text"), UiText.Get("Onboarding.Modulox.Button"), null,
            async () =>
            {
                if (Session.InstallAgentCommand.CanExecute(null))
                    await Session.InstallAgentCommand.ExecuteAsync();
            }));
        settings.Set("modulox_onboarded");
        return true;
    }

    /// <summary>
    /// Une ligne sur la machine : CPU, GPU détecté (dédié > intégré), plus l'OS.
    /// </summary>
    public static string PcLine(MachineState state)
    {
        var unknown = UiText.Get("Onboarding.Unknown");
        var profile = state.Profile;
        var hardware = profile.Hardware;
        var cpu = hardware?.Cpu?.Brand.Trim();
        // GPU dédié d'abord ; l'intégré reste visible quand il n'y a pas d'autre choix.
        var gpu = hardware?.Gpus
            .OrderBy(g => g.IsIntegrated ?? false)
            .ThenByDescending(g => g.DedicatedMemoryBytes)
            .FirstOrDefault()?.Name.Trim();
        var os = state.Audit.Os;
        var osLabel = (string.Concat(os.IsWindows11 ? "11" : "10", " ", os.DisplayVersion)).Trim();
        return UiText.Format("Onboarding.Launch.Pc",
            cpu is { Length: > 0 } c ? c : unknown,
            gpu is { Length: > 0 } gd ? gd : unknown,
            osLabel);
    }

    /// <summary>
    /// Affiche un onboarding et l'efface à sa fermeture.
    /// </summary>
    private void Open(OnboardingViewModel onboarding)
    {
        onboarding.Closed += () =>
        {
            if (ReferenceEquals(Onboarding, onboarding))
                Onboarding = null;
        };
        Onboarding = onboarding;
    }

    /// <summary>Ouvre la page à cette position (Accueil = 0).</summary>
    public void OpenAt(int index)
    {
        if (index >= 0 && index < Navigation.Count)
            Open(Navigation[index]);
    }

    /// <summary>Va à l'onglet correspondant à la clé — la chaîne magique reste ici, les callers passent par Navigate.</summary>
    public void Navigate(string key)
    {
        var item = Navigation.FirstOrDefault(n => n.Key == key);
        // Route vers une page verrouillée : Open y montre l'offre, pas la page.
        if (item is not null) Open(item);
    }

    /// <summary>Ouvre Optimisation sur l'astuce donnée.</summary>
    public void ShowTweak(string tweakId)
    {
        Navigate("optimization");
        Optimization.Focus(tweakId);
    }

    /// <summary>
    /// Lance une simulation sans toucher le système (dashboard).
    /// </summary>
    public async Task SimulateAsync()
    {
        if (IsRestoreOnly)
            return;

        Navigate("optimization");
        await Optimization.SimulateCommand.ExecuteAsync();
    }

    private string BuildFooter(MachineState state)
    {
        var os = state.Audit.Os;
        var journal = state.Audit.Journal;
        var journalText = journal.Exists
            ? UiText.Format("Footer.Journal", Texts.DomainText.Integrity(journal.Integrity), journal.EntryCount)
            : UiText.Get("Footer.JournalAbsent");
        return UiText.Format("Footer.Line", Version,
            os.IsWindows11 ? "11" : "10", os.DisplayVersion, os.BuildLabel,
            journalText, state.LoadedAt.ToLocalTime().ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture),
            state.BenchRuns.Count == 0
                ? "—"
                : state.BenchRuns.Max(r => r.StartedAt).ToLocalTime().ToString("dd/MM HH:mm", System.Globalization.CultureInfo.CurrentCulture));
    }

    public IPage CurrentPage => SelectedNav.Page;

    public Func<DateOnly> Today { get; set; } = () => DateOnly.FromDateTime(DateTime.Now);
    public Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.Now;
    public EditionGate Gate { get; } = new();
    public ToastCenter Toasts { get; } = new();

    /// <summary>
    /// Pages navigables, dans l'ordre : la page Clé en tête quand une session est ouverte.
    /// </summary>
    public IReadOnlyList<NavItem> Navigation
    {
        get => _navigation;
        private set => Set(ref _navigation, value);
    }
    private IReadOnlyList<NavItem> _navigation = Array.Empty<NavItem>();

    public NavItem SelectedNav
    {
        get => _selected;
        set
        {
            // Page verrouillée : la sélection reste inchangée, la vue se resynchronise.
            if (value is { IsLocked: true })
            {
                Raise(nameof(SelectedNav));
                return;
            }
            if (value is not null && Set(ref _selected, value))
            {
                Raise(nameof(CurrentPage));
                // Les groupes suivent la sélection.
                foreach (var group in Groups)
                    group.Follow(value);
                if (value.Key == "session")
                    ShowModuloxOnboarding();
                // Les programmes sont relus à chaque visite de la page.
                if (value.Page is WhyLagViewModel whylag)
                    whylag.ReadProgramsAsync();
            }
        }
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (Set(ref _isLoading, value))
            {
                RefreshCommand.Refresh();
                Raise(nameof(ShowSplash));
            }
        }
    }

    public string? LoadError
    {
        get => _loadError;
        private set
        {
            if (Set(ref _loadError, value))
                Raise(nameof(ShowSplash));
        }
    }

    public MachineState? State
    {
        get => _state;
        private set
        {
            if (Set(ref _state, value))
                Raise(nameof(ShowSplash));
        }
    }

    /// <summary>Écran de chargement tant qu'aucun état n'est disponible.</summary>
    public bool ShowSplash => State is null && LoadError is null;
    private string _footer = string.Empty;
    public string Footer
    {
        get => _footer;
        private set => Set(ref _footer, value);
    }
    public AsyncCommand RefreshCommand { get; }
    public string Version => _engine.Context.AppVersion;

    /// <summary>
    /// Relit l'état de la machine, puis met à jour la licence, chaque page et le pied de page.
    /// </summary>
    public async Task ReloadAsync()
    {
        IsLoading = true;
        LoadError = null;
        try
        {
            var state = await Task.Run(_engine.Load);
            RefreshLicense();
            State = state;
            _selections.Reset(state.SessionSettings.Games, state.Priority);
            foreach (var item in Navigation)
                item.Page.Update(state);
            Footer = BuildFooter(state);
            // Complétion : une transition « pas à 100 → à 100 », jamais une banale relecture à 100.
            var score = ScoreCalculator.Compute(state).Global;
            if (score == 100 && LastScore is < 100)
                Celebrate?.Invoke();
            LastScore = score;
            if (!_loadedOnce)
            {
                _loadedOnce = true;
                WarnExpiry();                  // Licence proche de sa fin : un seul toast, au premier chargement.
                FirstLoaded?.Invoke();
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            LoadError = UiText.Format("Shell.LoadFailed", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Score global de la dernière lecture, pour détecter la complétion (100) et célébrer.</summary>
    public int? LastScore { get; private set; }
}
