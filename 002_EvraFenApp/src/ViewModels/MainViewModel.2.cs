using System.Globalization;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Bench.Model;
using EvraFen.Core.Licensing;
using EvraFen.Core.Model;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

//=================================================== MainViewModel.cs
/// <summary>
/// Shell da janela: ciclo de vida do <see cref="MachineState"/> e navegação entre páginas.
/// A data de hoje vem de um delegate (<see cref="Today"/>), nunca chamando <c>DateTime.Now</c> direto.
/// </summary>
public sealed class MainViewModel : ObservableObject {
    //--------------------------------------------------
    //Constantes
    /// <summary>
    /// Com esta quantidade de dias ou menos até o vencimento, a licença merece aviso de renovação.
    /// </summary>
    public const int ExpiryWarningDays = 3;

    //--------------------------------------------------
    //Variáveis Locais
    private readonly AppEngine _engine;
    private NavItem _selected;
    private bool _isLoading;
    private string _loadError;
    private MachineState _state;
    private OnboardingViewModel _onboarding;
    private bool _loadedOnce;
    private readonly IReadOnlyList<NavItem> _pages;
    private readonly KeygenAccess _keygen;
    private readonly IUserInteraction _ui;
    private NavItem _keygenItem;
    private IReadOnlyList<NavItem> _navigation;
    private string _licenseText;
    private bool _licenseWarning;
    private RelayCommand _renewKeyCommand;

    //--------------------------------------------------
    //Variáveis Internas
    private readonly GameSelections _selections = new();
    private string _footer = string.Empty;

    /// <summary>
    /// Data de hoje da aplicação; substituível de fora.
    /// </summary>
    public Func<DateOnly> Today { get; set; } =
        static () => DateOnly.FromDateTime(DateTime.Now);

    /// <summary>
    /// Fila de avisos em balão.
    /// </summary>
    public ToastCenter Toasts { get; } = new();

    //--------------------------------------------------
    //Construtor
    /// <param name="restoreOnly">
    /// Aplicação reduzida à página de restauração, sem o keygen.
    /// </param>
    public MainViewModel(AppEngine engine, IUserInteraction ui, JournalTail journalTail = null,
                         bool restoreOnly = false, KeygenAccess keygen = null) {
        _engine = engine;
        _ui = ui;
        //O modo restauração não expõe o keygen.
        _keygen = restoreOnly ? null : keygen;
        IsRestoreOnly = restoreOnly;

        Optimization = new OptimizationViewModel(engine, ui, () => ReloadAsync());
        Restore = new RestoreViewModel(engine, ui, () => ReloadAsync());
        Benchmark = new BenchmarkViewModel(engine, ui, () => ReloadAsync());
        Detox = new DetoxViewModel(engine, ui, () => ReloadAsync());
        Debloat = new DebloatViewModel(engine, ui, () => ReloadAsync());
        Session = new SessionViewModel(engine, ui, () => ReloadAsync(), _selections);
        Placebos = new PlaceboViewModel(ui);
        // Library and Session share one GameSelections instance, so a change made in one shows in
        // the other.
        Library = new LibraryViewModel(engine, ui, () => ReloadAsync(), key => Navigate(key), _selections);
        Cleaner = new CleanerViewModel(engine, ui);
        Tools = new ToolsViewModel(engine, ui, () => ReloadAsync());
        Optimization.Navigate = key => Navigate(key);
        // Dashboard and Audit receive the shell before _pages, Navigation and the commands are
        // assigned, so their constructors must not read those.
        Dashboard = new DashboardViewModel(this, journalTail);
        Audit = new AuditViewModel(this, ui);

        _pages =
        [
            new NavItem("dashboard", UiText.Get("Nav.Dashboard"), "Icon.Dashboard", Dashboard),
            new NavItem("audit", UiText.Get("Nav.Audit"), "Icon.Audit", Audit),
            new NavItem("optimization", UiText.Get("Nav.Optimization"), "Icon.Optimization", Optimization),
            new NavItem("library", UiText.Get("Nav.Library"), "Icon.Library", Library),
            new NavItem("debloat", UiText.Get("Nav.Debloat"), "Icon.Debloat", Debloat),
            new NavItem("detox", UiText.Get("Nav.Detox"), "Icon.Detox", Detox),
            new NavItem("cleaner", UiText.Get("Nav.Cleaner"), "Icon.Cleaner", Cleaner),
            new NavItem("session", UiText.Get("Nav.Session"), "Icon.Session", Session),
            new NavItem("tools", UiText.Get("Nav.Tools"), "Icon.Tools", Tools),
            new NavItem("placebos", UiText.Get("Nav.Placebos"), "Icon.Placebo", Placebos),
            new NavItem("restore", UiText.Get("Nav.Restore"), "Icon.Restore", Restore),
            new NavItem("benchmark", UiText.Get("Nav.Benchmark"), "Icon.Benchmark", Benchmark),
        ];
        if (restoreOnly) {
            // Keeps only the restore item. The other view models still exist but receive no
            // navigation or state updates.
            _pages = [.. _pages.Where(static n => n.Key == "restore")];
        }

        //A página do keygen não vive em _pages: ela só entra na navegação com uma sessão aberta.
        if (_keygen != null) {
            Keygen = new KeygenViewModel(_keygen, ui);
            _keygenItem = new NavItem("keygen", UiText.Get("Nav.Keygen"), "Icon.Keygen", Keygen);
            _keygen.Changed += OnKeygenChanged;
        }
        _navigation = BuildNavigation();
        // The list is never empty. Even restore mode keeps the restore page, and without a session
        // this is the dashboard.
        _selected = _navigation[0];

        RefreshCommand = new AsyncCommand(ReloadAsync, () => !IsLoading);
        UnlockKeygenCommand = new RelayCommand(
            () => _ui.ShowIdentity(new IdentityViewModel(_keygen, _ui)),
            () => _keygen is { Session: null });
    }

    /// <summary>
    /// Página do keygen; nula quando não há acesso ao keygen.
    /// </summary>
    public KeygenViewModel Keygen { get; }

    /// <summary>
    /// Nível do acesso aberto, em caixa alta para o cabeçalho. Nulo quando não há sessão.
    /// </summary>
    public string RoleBadge {
        get {
            switch (_keygen?.Role) {
                case KeygenRole.Root:
                    return "ROOT";
                case KeygenRole.Sudo:
                    return "SUDO";
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// Há como abrir uma identidade agora.
    /// </summary>
    public bool CanUnlockKeygen => _keygen is { Session: null };

    /// <summary>
    /// Ação de abrir a identidade, exposta ao cabeçalho.
    /// </summary>
    public RelayCommand UnlockKeygenCommand { get; }

    private void OnKeygenChanged() {
        // When both the old and new lists are _pages, Set sees no change and raises nothing.
        Navigation = BuildNavigation();
        if (_keygen?.Session != null && _keygenItem != null) {
            //Validada — o acesso abre já na aba que ele libera, sem mais um clique.
            SelectedNav = _keygenItem;
        }
        else if (!Navigation.Contains(SelectedNav)) {
            // When the session closes while the keygen tab is selected, that tab has left the
            // list, so selection falls back to the first page.
            SelectedNav = Navigation[0];
        }

        Raise(nameof(RoleBadge));
        // CanUnlockKeygen and RoleBadge are computed, so their change notices must be raised here
        // by hand.
        Raise(nameof(CanUnlockKeygen));
        UnlockKeygenCommand.Refresh();
    }

    /// <summary>
    /// Aplicação em modo restauração (ver construtor).
    /// </summary>
    public bool IsRestoreOnly { get; }

    //--------------------------------------------------
    //Propriedades Públicas
    /// <summary>
    /// Página do painel.
    /// </summary>
    public DashboardViewModel Dashboard { get; }
    public AuditViewModel Audit { get; }
    public OptimizationViewModel Optimization { get; }
    public RestoreViewModel Restore { get; }
    public BenchmarkViewModel Benchmark { get; }
    public DetoxViewModel Detox { get; }
    public DebloatViewModel Debloat { get; }
    public SessionViewModel Session { get; }
    public PlaceboViewModel Placebos { get; }
    public LibraryViewModel Library { get; }
    public ToolsViewModel Tools { get; }
    public CleanerViewModel Cleaner { get; }

    //------------------ eventos esperados pela janela

    /// <summary>
    /// Pedido para que a janela abra o diálogo da chave.
    /// </summary>
    public event Action RenewKeyRequested;

    /// <summary>
    /// Único lugar autorizado a abrir o diálogo da chave — cabeçalho, banner do vencimento e página da
    /// licença passam todos por aqui.
    /// </summary>
    public RelayCommand RenewKeyCommand =>
        _renewKeyCommand ??= new RelayCommand(() => RenewKeyRequested?.Invoke());

    /// <summary>
    /// Relê a licença pelo provedor e atualiza os dias restantes, o texto e o aviso do cabeçalho.
    /// </summary>
    public void RefreshLicense() {
        // With no provider, the licence fields keep their previous values.
        if (LicenseProvider == null) {
            return;
        }

        LicenseInfo info = LicenseProvider();
        // Counted in whole calendar days. Expiring on today's DayNumber + 3 gives 3, today gives
        // 0, and an expired key gives a negative value. Lifetime and missing licences give null.
        int? days = info == null || info.IsLifetime ? null : info.ExpiresOn.DayNumber - Today().DayNumber;
        LicenseDaysLeft = days;
        LicenseText = info == null ? UiText.Get("Shell.License.None")
            : info.IsLifetime ? UiText.Get("Shell.License.Lifetime")
            : days <= 1 ? UiText.Get("Shell.License.LastDay")
            : UiText.Format("Shell.License.Days", days.GetValueOrDefault());
        // A missing licence always warns. Lifetime (null days) never does, because a comparison
        // with null is false. Expired keys warn because their negative days are <= 3.
        LicenseWarning = info == null || days <= ExpiryWarningDays;
    }

    private void WarnExpiry() {
        // Null days return here, so a missing licence never raises the toast, even though
        // LicenseWarning flags it.
        if (LicenseDaysLeft is not { } days || days > ExpiryWarningDays) {
            return;
        }

        //Máx. 1: último dia ainda avisa, mas "em 0 dias" no balão seria engano.
        Toasts.Show(new Toast(UiText.Get("Shell.ExpirySoonTitle"),
            UiText.Format("Shell.ExpirySoon", Math.Max(1, days)), Tone.Warning, "⏳"));
    }

    //--------------------------------------------------
    //Métodos Locais
    private IReadOnlyList<NavItem> BuildNavigation() {
        // The keygen item goes first, which makes it Navigation[0] while a session is open.
        return _keygenItem != null && _keygen?.Session != null
            ? [_keygenItem, .. _pages]
            : _pages;
    }

    /// <summary>
    /// Estado da máquina como veio do backend (auditoria + catálogo + estado local).
    /// </summary>
    public MachineState State {
        get => _state;
        private set {
            if (Set(ref _state, value)) {
                Raise(nameof(ShowSplash));
            }
        }
    }

    /// <summary>
    /// Tela de abertura: ainda sem leitura e sem falha.
    /// </summary>
    public bool ShowSplash => State is null && LoadError is null;

    /// <summary>
    /// Leitura em andamento.
    /// </summary>
    public bool IsLoading {
        get => _isLoading;
        private set {
            if (Set(ref _isLoading, value)) {
                // Re-evaluates CanExecute, so Refresh stays disabled while a read is running.
                RefreshCommand.Refresh();
                Raise(nameof(ShowSplash));
            }
        }
    }

    /// <summary>
    /// Falha do carregamento, exibida na tela de abertura em vez do shell vazio e inutilizável.
    /// </summary>
    public string LoadError {
        get => _loadError;
        private set {
            if (Set(ref _loadError, value)) {
                Raise(nameof(ShowSplash));
            }
        }
    }

    /// <summary>
    /// Linha de rodapé montada na última leitura.
    /// </summary>
    public string Footer {
        get => _footer;
        private set => Set(ref _footer, value);
    }

    /// <summary>
    /// Balão de estreia aberto, quando há um.
    /// </summary>
    public OnboardingViewModel Onboarding {
        get => _onboarding;
        private set => Set(ref _onboarding, value);
    }

    /// <summary>
    /// Score da leitura anterior, para disparar a celebração só na chegada ao 100 e não a cada releitura
    /// estando nele.
    /// </summary>
    public int? LastScore { get; private set; }

    public IReadOnlyList<NavItem> Navigation {
        get => _navigation;
        private set => Set(ref _navigation, value);
    }

    /// <summary>
    /// Item da navegação ativo.
    /// </summary>
    public NavItem SelectedNav {
        get => _selected;
        set {
            // Null is ignored. Re-selecting the current item changes nothing, so the Modulox
            // balloon is only offered on a move to the session page.
            if (value is not null && Set(ref _selected, value)) {
                Raise(nameof(CurrentPage));
                if (value.Key == "session") {
                    ShowModuloxOnboarding();
                }
            }
        }
    }

    /// <summary>
    /// Página da navegação para exibir.
    /// </summary>
    public IPage CurrentPage => SelectedNav.Page;

    /// <summary>
    /// Dias para o vencimento, quando a chave tem data; nulo no vitalício. Mesma unidade do aviso.
    /// </summary>
    public int? LicenseDaysLeft { get; private set; }

    //------------------ estado de tela

    public Func<LicenseInfo> LicenseProvider { get; set; }

    public string LicenseText {
        get => _licenseText;
        private set => Set(ref _licenseText, value);
    }

    public bool LicenseWarning {
        get => _licenseWarning;
        private set => Set(ref _licenseWarning, value);
    }

    /// <summary>
    /// Pedido para a celebração quando o score chega a 100.
    /// </summary>
    public event Action Celebrate;

    /// <summary>
    /// Disparado quando a primeira leitura chega.
    /// </summary>
    public event Action FirstLoaded;

    /// <summary>
    /// Preferências da interface, onde fica registrado o que já foi mostrado uma vez.
    /// </summary>
    public UiSettingsStore Settings { get; set; }

    public string Version => _engine.Context.AppVersion;

    //--------------------------------------------------
    //Comandos Públicos
    public AsyncCommand RefreshCommand { get; }

    /// <summary>
    /// Relê o estado da máquina e atualiza páginas, rodapé, licença e score.
    /// </summary>
    public async Task ReloadAsync() {
        IsLoading = true;
        // Clearing the error brings the splash back during a retry when no state has loaded yet.
        // After one success, a later failure keeps the previous State.
        LoadError = null;
        try {
            //Backend executado fora da thread da UI; a aplicação só consome o resultado.
            MachineState state = await Task.Run(_engine.Load);
            State = state;
            // Selections are reset before the pages update, so Library and Session read the new
            // game list.
            _selections.Reset(state.SessionSettings.Games, state.Priority);
            // This loops over Navigation, not _pages. The keygen page is updated only while a
            // session is open, and in restore mode only the restore page gets the new state.
            foreach (NavItem nav in Navigation) {
                nav.Page.Update(state);
            }
            Footer = BuildFooter(state);
            RefreshLicense();
            int? score = ScoreCalculator.Compute(state).Global;
            // A null LastScore fails the "is < 100" pattern, so neither the first successful read
            // nor a read after a null score celebrates. Only a move from a known score below 100
            // to exactly 100 raises Celebrate.
            if (score == 100 && LastScore is < 100) {
                Celebrate?.Invoke();
            }
            LastScore = score;
            // The flag only flips after a read that succeeds. A failed first read leaves it false,
            // so the expiry toast and FirstLoaded wait for the first successful reload and fire
            // once.
            if (!_loadedOnce) {
                _loadedOnce = true;
                WarnExpiry();
                FirstLoaded?.Invoke();
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) {
            LoadError = UiText.Format("Shell.LoadFailed", ex.Message);
        }
        finally {
            IsLoading = false;
        }
    }

    public bool ShowFirstLaunch() {
        // PcLine needs a loaded State, so first-launch guidance waits for a successful read. Only
        // one balloon is open at a time.
        if (Settings is not { } settings || Onboarding is not null || State is null
            || settings.Has("first_launch")) {
            return false;
        }

        //O balão de primeira entrada não dispara nada: cada etapa avisa pelo diálogo da sua própria ação.
        Open(new OnboardingViewModel(OnboardingKind.FirstLaunch, OnboardingViewModel.LaunchText(Version),
            UiText.Get("Onboarding.Launch.Button"), PcLine(State), static () => Task.CompletedTask));
        // The marker is written when the balloon is opened, not when it is acted on. Skipping it
        // therefore also counts as shown.
        settings.Set("first_launch");
        return true;
    }

    public bool ShowModuloxOnboarding() {
        if (Settings is not { } settings || Onboarding is not null || settings.Has("modulox_onboarded")) {
            return false;
        }

        Open(new OnboardingViewModel(OnboardingKind.Modulox, UiText.Get("Onboarding.Modulox.Text"),
            UiText.Get("Onboarding.Modulox.Button"), null, async () => {
                //Instalação do agente no local padrão, quando possível.
                if (Session.InstallAgentCommand.CanExecute(null)) {
                    await Session.InstallAgentCommand.ExecuteAsync();
                }
            }));
        // As with first launch, the marker is recorded on opening, so the Modulox balloon appears
        // at most once per settings store.
        settings.Set("modulox_onboarded");
        return true;
    }

    /// <summary>
    /// Linha com CPU, GPU e versão do Windows; o que não foi identificado sai como desconhecido.
    /// </summary>
    public static string PcLine(MachineState state) {
        string unknown = UiText.Get("Onboarding.Unknown");
        HardwareSnapshot hardware = state.Profile.Hardware;
        string cpu = hardware?.Cpu?.Brand.Trim();
        string cpuLine = cpu is { Length: > 0 } ? cpu : unknown;
        // Ordering by the bool puts non-integrated GPUs first, with a null flag counted as
        // non-integrated. Ties go to the largest dedicated memory.
        string gpu = hardware?.Gpus.OrderBy(static g => g.IsIntegrated.GetValueOrDefault())
            .ThenByDescending(static g => g.DedicatedMemoryBytes).FirstOrDefault()?.Name.Trim();
        string gpuLine = gpu is { Length: > 0 } ? gpu : unknown;
        OsInfo os = state.Audit.Os;
        // Trim removes the trailing space when DisplayVersion is empty, so "11 " becomes "11".
        string build = $"{(os.IsWindows11 ? "11" : "10")} {os.DisplayVersion}".Trim();
        return UiText.Format("Onboarding.Launch.Pc", cpuLine, gpuLine, build);
    }

    /// <summary>
    /// Abre um balão e o solta quando ele fecha.
    /// </summary>
    private void Open(OnboardingViewModel onboarding) {
        onboarding.Closed += () => {
            // The reference check keeps a late Closed from an older balloon from clearing a newer
            // one.
            if (ReferenceEquals(Onboarding, onboarding)) {
                Onboarding = null;
            }
        };
        Onboarding = onboarding;
    }

    /// <summary>
    /// Navega para uma página pela chave; chave desconhecida não faz nada.
    /// </summary>
    public void Navigate(string key) {
        NavItem target = Navigation.FirstOrDefault(n => n.Key == key);
        if (target is not null) {
            SelectedNav = target;
        }
    }

    /// <summary>
    /// Vai à página que contém o ajuste dado (id do catálogo, ex.: "modulox.disable").
    /// </summary>
    public void ShowTweak(string tweakId) {
        Navigate("optimization");
        // Focus runs even when the optimization page is not in Navigation, in which case the
        // navigation step did nothing.
        Optimization.Focus(tweakId);
    }

    //--------------------------------------------------
    //Métodos Publicos
    public async Task SimulateAsync() {
        // The Optimization view model exists even in restore mode. This return keeps a simulation
        // from running behind the hidden page.
        if (IsRestoreOnly) {
            return;
        }

        Navigate("optimization");
        await Optimization.SimulateCommand.ExecuteAsync();
    }

    /// <summary>
    /// Linha de rodapé: edição/build, estado do jornal, última medição.
    /// </summary>
    private string BuildFooter(MachineState state) {
        OsInfo os = state.Audit.Os;
        string journal = state.Audit.Journal.Exists
            ? UiText.Format("Footer.Journal", DomainText.Integrity(state.Audit.Journal.Integrity), state.Audit.Journal.EntryCount)
            : UiText.Get("Footer.JournalAbsent");
        // Max throws on an empty sequence, so it only runs when at least one run exists.
        bool hasRuns = state.BenchRuns.Count > 0;
        string lastRun = hasRuns
            ? state.BenchRuns.Max(static r => r.StartedAt).ToLocalTime().ToString("dd/MM HH:mm", CultureInfo.CurrentCulture)
            : "—";
        return UiText.Format("Footer.Line", Version, os.IsWindows11 ? "11" : "10", os.DisplayVersion,
            os.BuildLabel, journal, state.LoadedAt.ToLocalTime().ToString("HH:mm", CultureInfo.CurrentCulture), lastRun);
    }
}

/// <summary>
/// Conteúdo do balão de primeira entrada e da estreia do Modulox.
/// </summary>
public sealed class OnboardingViewModel : ObservableObject {
    //--------------------------------------------------
    //Variáveis Locais
    private readonly Func<Task> _activate;
    private bool _isOpen = true;

    public OnboardingViewModel(OnboardingKind kind, string text, string button, string pcLine, Func<Task> activate) {
        Kind = kind;
        //CRLF vira LF no construtor — a divisão de linhas do XAML é por eles, e o texto vem como dado cru.
        Text = text.Replace("\r\n", "\n", StringComparison.Ordinal).Trim('\n');
        Button = button;
        PcLine = pcLine;
        _activate = activate;
        // The command is enabled only while the balloon is open. ActivateAsync closes it first, so
        // Closed runs and the shell drops the balloon before the action starts, and a second click
        // finds the command disabled.
        ActivateCommand = new AsyncCommand(ActivateAsync, () => IsOpen);
        SkipCommand = new RelayCommand(Close);
    }

    public OnboardingKind Kind { get; }

    public bool IsFirstLaunch => Kind == OnboardingKind.FirstLaunch;

    public string Text { get; }

    /// <summary>
    /// Intervalo entre um caractere e o próximo na digitação do texto.
    /// </summary>
    public TimeSpan CharacterDelay =>
        TimeSpan.FromMilliseconds(IsFirstLaunch ? 10 : 18);

    public TimeSpan RevealDelay =>
        TimeSpan.FromMilliseconds(IsFirstLaunch ? 600 : 400);

    /// <summary>
    /// Com a animação desligada, o texto inteiro aparece de uma vez.
    /// </summary>
    public int TypedLength(TimeSpan elapsed, bool animations) =>
        !animations ? Text.Length : Math.Clamp((int)(elapsed / CharacterDelay), 0, Text.Length);

    public string Button { get; }

    /// <summary>
    /// Linha de identificação do PC; nula quando o balão não a mostra.
    /// </summary>
    public string PcLine { get; }

    /// <summary>
    /// Fecha o balão e executa a ação oferecida.
    /// </summary>
    public AsyncCommand ActivateCommand { get; }

    /// <summary>
    /// Fecha sem agir, para quem já conhece o quadro e prefere não arriscar.
    /// </summary>
    public RelayCommand SkipCommand { get; }

    /// <summary>
    /// Disparado uma única vez, quando o balão fecha.
    /// </summary>
    public event Action Closed;

    public bool IsOpen {
        get => _isOpen;
        private set {
            if (Set(ref _isOpen, value)) {
                ActivateCommand.Refresh();
            }
        }
    }

    //--------------------------------------------------
    //Métodos Locais
    private async Task ActivateAsync() {
        Close();
        await _activate();
    }

    private void Close() {
        // Closing is idempotent, which keeps Closed to a single raise.
        if (!IsOpen) {
            return;
        }

        IsOpen = false;
        Closed?.Invoke();
    }

    //--------------------------------------------------
    //Métodos Públicos

    /// <summary>
    /// Texto de boas-vindas com a versão instalada.
    /// </summary>
    public static string LaunchText(string version) =>
        UiText.Format("Onboarding.Launch.Text", version);
}

/// <summary>
/// Resumo textual da simulação para a UI preencher o diálogo; não executa nada.
/// </summary>
public sealed record SimulationSummary(string Title, IReadOnlyList<string> Lines, int ToApply);
