using System.IO;
using System.Windows;
using System.Runtime.InteropServices;
using EvraFen.App.Services;
using EvraFen.App.Theme;
using EvraFen.App.ViewModels;
using EvraFen.App.Views;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Engine;
using EvraFen.Catalog;
using EvraFen.Core.Licensing;
using EvraFen.App.Localization;

namespace EvraFen.App
{
    public partial class App : Application
    {
        private readonly KeygenAccess _keygen = new();
        private JournalTail? _journalTail;
        private MainWindow? _window;
        private LoginWindow? _login;
        private IDisposable? _agentClaim;            // ajanın tekliği
        private AppEngine? _agentEngine;
        private GameSessionAgent? _agent;
        private AgentTray? _tray;
        private FileSystemWatcher? _settingsWatcher;
        private System.Windows.Threading.DispatcherTimer? _reloadDelay;
        private bool _reloadPending;

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            if (SystemParameters.HighContrast)            // bir kez, başlangıçta
                Resources.MergedDictionaries.Insert(1, HighContrastTheme.Create());
            if (e.Args.Any(a => string.Equals(a, "--agent", StringComparison.OrdinalIgnoreCase)))
            { StartAgent(); return; }
            await OpenAsync();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _settingsWatcher?.Dispose(); _agent?.Stop(); _tray?.Dispose();
            _agentClaim?.Dispose(); _journalTail?.Dispose();
            _keygen.Dispose(); base.OnExit(e);
        }

        /// <summary>Tam kabuk: motor, pencere ve ana görünüm modeli birlikte kurulur.</summary>
        private (MainWindow window, MainViewModel main) CreateMain(bool restoreOnly = false)
        {
            var window = new MainWindow();
            var ui = new WpfUserInteraction(window);
            var engine = AppComposition.Create(ui);
            _journalTail?.Dispose();
            _journalTail = new JournalTail(engine.JournalFile);
            var main = new MainViewModel(engine, ui, _journalTail, restoreOnly, _keygen)
            {
                Settings = restoreOnly ? null : UiSettingsStore.Default,  // Restore-Only'de ayar yok
            };
            ui.Toasts = main.Toasts;
            ui.MachineStateProvider = () => main.State;
            ui.MemoryProvider = () => engine.ReadMemory();
            main.LicenseProvider = () => AppComposition.License.Current();
            engine.Edition = () => main.Gate.Edition;
            main.RenewKeyRequested += () => Renew(window, main);
            window.DataContext = main;
            return (window, main);
        }

        private static WelcomeFacts Facts()
        {
            int? active;
            try { active = AppComposition.Create().Context.ReadJournal().State.ActiveTweakIds.Count; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { active = null; }
            return new WelcomeFacts(TweakCatalog.LoadEmbedded().All.Count, MythCatalog.LoadEmbedded().Count, active);
        }

        private void Renew(MainWindow window, MainViewModel main)
        {
            var login = new LoginViewModel(key => AppComposition.License.Activate(key), null, Facts(), renew: true,
                activateOnline: (key, ct) => AppComposition.OnlineActivator(AppComposition.CreateActivationClient()).ActivateAsync(key, ct));
            LoginWindow? dialog = null;
            dialog = new LoginWindow(login, opened: () => dialog!.Close())
            { Owner = window, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
            var activated = false;
            login.Activated += () => activated = true;
            dialog.ShowDialog();
            if (!activated) return;
            main.RefreshLicense();
            main.Toasts.Show(new Toast(UiText.Get("Shell.KeyActivatedTitle"), main.LicenseText ?? string.Empty, Tone.Success, "✓"));
            if (main.IsRestoreOnly) { window.Close(); ShowMainAsync(restoreOnly: false); }
        }

        private async Task OpenAsync()
        {
            if (_keygen.TryOpenPublisher()) EnsurePublisherLicense();
            var check = AppComposition.License.Check();
            if (check.State == LicenseState.Valid) { await ShowMainAsync(); return; }
            if (_login is { IsLoaded: true }) { _login.Activate(); return; }
            var model = new LoginViewModel(key => AppComposition.License.Activate(key),
                check.State == LicenseState.Expired ? check.Info : null, Facts(),
                activateOnline: (key, ct) => AppComposition.OnlineActivator(AppComposition.CreateActivationClient()).ActivateAsync(key, ct));
            LoginWindow? login = null;
            login = new LoginWindow(model, opened: () => OpenFrom(login!, restoreOnly: false));
            model.RestoreRequested += () => OpenFrom(login!, restoreOnly: true);
            model.LinkRequested += LinkOpener.Open;
            model.ResellerRequested += () =>
            {
                var ui = new WpfUserInteraction(login);
                if (ui.ShowIdentity(new IdentityViewModel(_keygen, ui))) OpenFrom(login, restoreOnly: false);
            };
            login.Closed += (_, _) => _login = null;
            _login = login;
            if (_agent is null) MainWindow = login;
            login.Show();
        }

        /// <summary>KÖK yayıncı oturumunda lisans yoksa kendine bir anahtar üretip etkinleştirir.</summary>
        private void EnsurePublisherLicense()
        {
            if (AppComposition.License.Current() is not null || _keygen.Session is not { Role: KeygenRole.Publisher })
                return;
            try
            {
                var forged = _keygen.Session.Forge(null, 1, UiText.Get("Keygen.RootSelfNote"), null);
                if (forged.Keys is { Count: 1 } keys) AppComposition.License.Activate(keys[0].Text);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* yaz(a)mamak ≠ akışın bozulması */ }
        }

        private async void OpenFrom(LoginWindow login, bool restoreOnly)
        {
            var open = ShowMainAsync(restoreOnly);
            login.Close();
            await open;
        }

        private async Task ShowMainAsync(bool restoreOnly = false)
        {
            if (_window is { IsLoaded: true }) { _window.Activate(); return; }
            var (window, main) = CreateMain(restoreOnly);
            _window = window;
            window.Closed += (_, _) => _window = null;
            if (_agent is null) MainWindow = window;
            window.Show();
            await main.ReloadAsync();
        }

        // ─── --agent: ajanı çalıştıran işlem ─────────────────────────────

        /// <summary>Ajan modu: tekliği AppComposition.ClaimAgent belirler; tepsi lisansı
        /// AppComposition üzerinden sorar.</summary>
        private void StartAgent()
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            _agentClaim = AppComposition.ClaimAgent();
            if (_agentClaim is null) { Shutdown(); return; }   // başka bir ajan zaten çalışıyor
            _agentEngine = AppComposition.Create();
            _agent = _agentEngine.CreateAgent(AgentSettings(_agentEngine.LoadSession().Settings));
            _tray = new AgentTray(_agent, () => OpenAsync(), QuitAgent,
                () => AppComposition.License.Current() is not null);
            _agent.Changed += OnAgentChanged;                   // ajan kendi iş parçacığından bildirir → Dispatcher'a
            _ = Task.Run(_agent.Start);
            WatchSettings();
        }

        /// <summary>Lisanssız dağıtımlar seçilen oyunu BAŞLATMAZ.</summary>
        private static GameSessionSettings AgentSettings(GameSessionSettings settings)
            => AppComposition.License.Current() is null ? settings with { Games = [] } : settings;

        /// <summary>Oturum dosyası değişirse yeni ayarlar devreye girer; çalışmakta olan ajana
        /// dokunulmaz, ajan boşa düşünce değiştirilir.</summary>
        private void WatchSettings()
        {
            var file = _agentEngine?.SessionFile;
            var dir = file is null ? null : Path.GetDirectoryName(file);
            if (dir is null || !Directory.Exists(dir)) return;
            _reloadDelay = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _reloadDelay.Tick += (_, _) => { _reloadDelay.Stop(); _reloadPending = true; ReloadAgentIfIdle(); };
            _settingsWatcher = new FileSystemWatcher(dir, Path.GetFileName(file))
            { NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite };
            FileSystemEventHandler changed = (_, _) => Dispatcher.BeginInvoke(() =>
            { _reloadDelay.Stop(); _reloadDelay.Start(); });     // yazma ortasını okumamak için küçük sarkaç
            _settingsWatcher.Changed += changed;
            _settingsWatcher.Created += changed;
            _settingsWatcher.Renamed += (_, _) => changed(null!, null!);
            _settingsWatcher.EnableRaisingEvents = true;
        }

        private void OnAgentChanged() => Dispatcher.BeginInvoke(ReloadAgentIfIdle);

        private void ReloadAgentIfIdle()
        {
            if (!_reloadPending || _agent is not { } old || old.Status == AgentStatus.InSession || _agentEngine is null) return;
            _reloadPending = false;
            old.Changed -= OnAgentChanged;
            var next = _agentEngine.CreateAgent(AgentSettings(_agentEngine.LoadSession().Settings));
            _agent = next;
            next.Changed += OnAgentChanged;
            _tray?.Attach(next);
            _ = Task.Run(() => { old.Stop(); next.Start(); });
        }

        private void QuitAgent()
        {
            var agent = _agent;
            _settingsWatcher?.Dispose(); _settingsWatcher = null;
            _ = Task.Run(() => agent?.Stop()).ContinueWith(_ => Dispatcher.BeginInvoke(() => Shutdown()), TaskScheduler.Default);
        }
    }
}
