using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;

namespace EvraFen.App.ViewModels;

/// <summary>
/// Una sola página para la biblioteca de juegos y su prioridad.
///
/// Muestra los juegos que EvraFen ha encontrado en este PC — cualquiera de las bibliotecas
/// que sabe leer — y, en cada uno, el mismo control de siempre (casilla de «Modulox» + par de
/// botones de prioridad). Filtrar por biblioteca es una <see cref="TabFilter"/> al estilo web:
/// va ligada a <see cref="Visible"/>.
/// </summary>
public sealed class LibraryViewModel : ObservableObject, IPage
{
    public const string PageKey = "library";

    readonly AppEngine _engine;
    readonly IUserInteraction _ui;
    readonly Func<Task> _reload;
    readonly Action<string> _navigate;
    MachineState? _state;
    bool _showHidden;
    /// <summary>
    /// true mientras se reconstruyen las tarjetas; así un cambio a medias no dispara
    /// recálculos por cada paso y al terminar se repinta una sola vez.
    /// </summary>
    bool _updating;

    public ObservableCollection<GameCardViewModel> Cards { get; } = new();
    public ObservableCollection<GameCardViewModel> Visible { get; } = new();
    /// <summary>
    /// Filtros de biblioteca. Uno por biblioteca que ha dado resultado más «Todas».
    /// </summary>
    public ObservableCollection<TabFilter> Filters { get; } = new();

    string _launcher = string.Empty;

    /// <summary>
    /// Las elecciones en curso de la página.
    /// </summary>
    readonly GameSelections _selections;
    readonly bool _ownsSelections;

    public string Key => PageKey;

    /// <summary>
    /// Búsqueda sobre el nombre: una caja que filtra al vuelo.
    /// </summary>
    string _search = string.Empty;
    public string Search
    {
        get => _search;
        set
        {
            // Null becomes empty so the Trim calls in ApplyFilter never see null.
            if (Set(ref _search, value ?? string.Empty))
            {
                ApplyFilter();
            }
        }
    }

    public bool ShowHidden
    {
        get => _showHidden;
        set
        {
            if (Set(ref _showHidden, value))
            {
                ApplyFilter();
            }
        }
    }

    /// <summary>Cuántos juegos hay ocultos. La distinción uno/varios va en el .resx.</summary>
    public int HiddenCount => Cards.Count(c => c.IsHidden);
    public string HiddenHeader => UiText.Format("Library.HiddenToggle", HiddenCount);

    public string Summary => Cards.Count == 0
        ? UiText.Get("Library.None")
        : UiText.Format(Cards.Count(c => !c.IsHidden) == 1 ? "Library.CountOne" : "Library.Count",
            Cards.Count(c => !c.IsHidden),
            string.Join(" · ", Cards.Where(c => !c.IsHidden).GroupBy(c => c.LauncherLabel)
                .Select(g => $"{g.Key} {g.Count()}")));

    /// <summary>
    /// False before the first Update, so the empty message does not flash while loading.
    /// </summary>
    public bool IsEmpty => _state is not null && Cards.Count == 0;

    /// <summary>"Hay 12 juegos priorizados con «Above normal»"; el texto de «ninguno» si no hay prioridad activa.</summary>
    public string PriorityText => _state is { Priority: { IsActive: true } g }
        ? UiText.Format("Library.PriorityActive", g.Executables.Count,
            UiText.Get("Library.Priority." + g.Priority))
        : UiText.Get("Library.PriorityNone");

    /// <summary>
    /// Si hay juegos elegidos para la sesión y el agente de sesión no está activo, nada se
    /// ejecuta: se avisa. En otro caso, null.
    /// </summary>
    public string? AgentHint => _state is { } s
        && !s.Audit.Active.Any(a => a.TweakId == "session.agent")
        && (s.SessionSettings.Games.Count > 0 || _selections.Modulox.Count > 0)
            ? UiText.Get("Library.AgentMissing") : null;

    string? _pendingText;
    public string? PendingText
    {
        get => _pendingText;
        private set => Set(ref _pendingText, value);
    }

    bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (Set(ref _isBusy, value))
            {
                // Refreshes the commands so Apply, Reset and Add are disabled while an apply is
                // running.
                Refresh();
            }
        }
    }

    ReportViewModel? _report;
    public ReportViewModel? Report { get => _report; private set => Set(ref _report, value); }

    public AsyncCommand ApplyCommand { get; }
    public RelayCommand ResetCommand { get; }
    public RelayCommand AddCommand { get; }
    public RelayCommand OpenSessionCommand { get; }

    public bool HasChanges => _state is not null
        && (GameListChanges.PriorityChanged(_state, _selections)
            || GameListChanges.ModuloxChanged(_state, _selections));

    public LibraryViewModel(AppEngine engine, IUserInteraction ui, Func<Task> reload,
        Action<string> navigate, GameSelections? selections = null)
    {
        _engine = engine;
        _ui = ui;
        _reload = reload;
        _navigate = navigate;
        // A caller that passes selections shares them with other pages, so Update must not
        // overwrite them.
        _ownsSelections = selections is null;
        _selections = selections ?? new GameSelections();
        _selections.Changed += OnSelectionsChanged;

        ApplyCommand = new AsyncCommand(ApplyAsync, () => !IsBusy && HasChanges);
        ResetCommand = new RelayCommand(Reset, () => !IsBusy && HasChanges);
        AddCommand = new RelayCommand(Add, () => !IsBusy && _state is not null);
        OpenSessionCommand = new RelayCommand(() => _navigate("session"));
    }

    /// <summary>
    /// Añade a mano un juego que EvraFen no haya encontrado: un diálogo para elegir su
    /// ejecutable. Se guarda con las elecciones de juegos y se recarga.
    /// </summary>
    void Add()
    {
        var path = _ui.AskOpenPath(UiText.Get("Library.AddFilter"));
        if (path is null)
        {
            return;
        }
        // No se guarda uno que no es un ejecutable: figuraría en la lista y no se
        // aplicaría nunca, sin ningún aviso.
        if (!GameStore.IsExecutable(path))
        {
            _ui.ShowMessage(UiText.Get("Library.AddTitle"), UiText.Get("Library.AddInvalid"), Tone.Warning);
            return;
        }
        var choices = _engine.LoadGameChoices();
        var name = Path.GetFileNameWithoutExtension(path);
        // Adding the same path again, in any letter case, is ignored without a message.
        if (choices.Custom.Any(c => string.Equals(c.Path, path, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }
        SaveChoices(choices with
        {
            Custom = [.. choices.Custom, new CustomGame(name, path)],
        });
        _ui.Notify(new Toast(UiText.Format("Library.AddedTitle", name),
            UiText.Get("Library.AddedMessage"), Tone.Success, "+"));
    }

    /// <summary>
    /// Guarda las elecciones de juegos; si no se puede, lo dice y no recarga.
    /// </summary>
    void SaveChoices(GameChoices choices)
    {
        try
        {
            _engine.SaveGameChoices(choices);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _ui.ShowMessage(UiText.Get("Library.SaveFailedTitle"), ex.Message, Tone.Error);
            return;
        }
        // The reload is not awaited; this method returns before it finishes.
        _ = _reload();
    }

    public void Update(MachineState state)
    {
        _state = state;
        // Lo primero: ApplyFilter mira _updating, y un cambio de biblioteca dispara el
        // repintado dentro del mismo bucle de pestañas — sin estar ya arriba, una lista que
        // llega vacía desaparece sin recuperación posible hasta el siguiente cambio.
        _updating = true;
        if (_ownsSelections)
        {
            // Only selections this page created are reset from the machine state; selections
            // passed in by a caller keep their pending choices across reloads.
            _selections.Reset(state.SessionSettings.Games, state.Priority);
        }
        Cards.Clear();
        // Hidden ids match game ids without regard to case.
        var hidden = state.HiddenGames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var game in state.Games)
        {
            Cards.Add(new GameCardViewModel(game, _selections, state.Priority,
                state.SessionSettings.Games, hidden.Contains(game.Id), _ui, SetHidden));
        }
        BuildFilters();
        // Must be cleared before ApplyFilter, which returns early while _updating is true and
        // would leave Visible empty.
        _updating = false;
        ApplyFilter();
        OnChanged();
        Raise(nameof(Summary));
        Raise(nameof(IsEmpty));
        Raise(nameof(PriorityText));
        Raise(nameof(HiddenCount));
        Raise(nameof(HiddenHeader));
    }

    public GameCardViewModel? Find(string id) => Cards.FirstOrDefault(c => c.Id == id);

    /// <summary>
    /// Los filtros de biblioteca: «Todas» delante y una pestaña por cada tienda que ha dado
    /// resultado. Las bibliotecas vacías no aparecen — una pestaña que no lleva a nada es
    /// ruido. Conserva la elección entre actualizaciones.
    /// </summary>
    void BuildFilters()
    {
        Filters.Clear();
        Filters.Add(new TabFilter(string.Empty, UiText.Get("Filter.All"), OnFilter));
        foreach (var launcher in Cards.Select(c => c.Game.Launcher).Distinct().Order())
        {
            // The key is the launcher's ToString, the same text ApplyFilter compares against.
            Filters.Add(new TabFilter(launcher.ToString(),
                UiText.Get($"Library.Launcher.{launcher}").ToUpper(System.Globalization.CultureInfo.CurrentCulture),
                OnFilter));
        }
        if (Filters.All(f => f.Key != _launcher))
        {
            _launcher = string.Empty;
        }
        // Never throws: the "All" tab with the empty key is always added, and an unknown _launcher
        // has just been reset to that key.
        Filters.First(f => f.Key == _launcher).Restore();
    }

    void OnFilter(TabFilter filter)
    {
        _launcher = filter.Key;
        // Only one tab stays selected at a time.
        foreach (var f in Filters.Where(f => f != filter))
        {
            f.IsSelected = false;
        }
        ApplyFilter();
    }

    void ApplyFilter()
    {
        // Durante la reconstrucción hay un instante con la lista vacía — si en ese instante
        // esta página es la activa (un cambio de biblioteca ocurre desde dentro de sus
        // tarjetas), filtrar la vaciaba de verdad. Se repinta al terminar.
        if (_updating)
        {
            return;
        }
        Visible.Clear();
        foreach (var card in Cards.Where(c =>
            (_launcher.Length == 0 || c.Game.Launcher.ToString() == _launcher)
            && (_search.Trim().Length == 0 || c.Name.Contains(_search.Trim(), StringComparison.CurrentCultureIgnoreCase))
            && c.IsHidden == ShowHidden))
        {
            Visible.Add(card);
        }
    }

    void OnSelectionsChanged(SelectionKind kind)
    {
        if (_updating)
        {
            // Cards are being rebuilt from the new state, so syncing the old ones is skipped.
            return;
        }
        foreach (var card in Cards)
        {
            card.Sync();
        }
        OnChanged();
    }

    void OnChanged()
    {
        if (_updating || _state is not { } state)
        {
            return;
        }
        var priority = GameListChanges.Count(_selections.Priority, state.Priority.Executables);
        // A change of priority level with the same executables gives a count of zero, so it still
        // counts as one pending change.
        if (priority == 0 && GameListChanges.PriorityChanged(state, _selections))
        {
            priority = 1;
        }
        var session = GameListChanges.Count(_selections.Modulox, state.SessionSettings.Games);
        PendingText = priority + session == 0 ? null
            : UiText.Format("Library.Pending", priority, session);
        Raise(nameof(HasChanges));
        Raise(nameof(AgentHint));
        Refresh();
    }

    void Reset()
    {
        if (_state is { } state)
        {
            _selections.Reset(state.SessionSettings.Games, state.Priority);
        }
    }

    void SetHidden(GameCardViewModel card, bool hide)
    {
        var choices = _engine.LoadGameChoices();
        var hidden = hide
            ? choices.Hidden.Append(card.Id)
            : choices.Hidden.Where(h => !string.Equals(h, card.Id, StringComparison.OrdinalIgnoreCase));
        // Hiding an already hidden game must not add a duplicate entry.
        var updated = choices with { Hidden = [.. hidden.Distinct(StringComparer.OrdinalIgnoreCase)] };
        SaveChoices(updated);
    }

    async Task ApplyAsync()
    {
        // Safe to assume non-null: ApplyCommand only runs when HasChanges, which requires _state.
        var state = _state!;
        var priority = GameListChanges.PriorityChanged(state, _selections);
        var sessionChanged = GameListChanges.ModuloxChanged(state, _selections);
        // Captured before applying, because the reload in finally can reset _selections; the
        // success toast reports these counts.
        var priorityCount = _selections.Priority.Count;
        var sessionList = _selections.Modulox.ToList();
        // With nothing changed, no confirmation is shown and nothing runs.
        if (!(priority || sessionChanged)
            || !_ui.Confirm(new ConfirmRequest(UiText.Get("Library.ConfirmTitle"),
                UiText.Get("Library.ConfirmMessage"),
                GameListChanges.Details(state, _selections), UiText.Get("Library.ConfirmButton"), false)))
        {
            return;
        }

        IsBusy = true;
        // Clears the previous report so it does not remain shown during a new apply.
        Report = null;
        var done = false;
        try
        {
            // If priority fails, session changes are not saved; done stays false, but finally
            // still clears IsBusy and reloads.
            if (priority && !await GameListChanges.ApplyPriorityAsync(_engine, _ui, state,
                    _selections, r => Report = r))
            {
                return;
            }
            if (sessionChanged)
            {
                var settings = state.SessionSettings with { Games = sessionList };
                var issues = _engine.ValidateSession(settings);
                // Refusing here comes after any priority change was already applied; the reload
                // shows that partial result, with no success toast.
                if (issues.Count > 0)
                {
                    _ui.ShowMessage(UiText.Get("Session.SaveRefusedTitle"),
                        string.Join(Environment.NewLine, issues.Select(Texts.DomainText.SessionIssue)),
                        Tone.Warning);
                    return;
                }
                // Runs off the UI thread so the page stays responsive while saving.
                await Task.Run(() => _engine.SaveSession(settings));
            }
            done = true;
        }
        catch (Exception ex) when (EngineErrors.Describe(ex) is { } text)
        {
            _ui.ShowMessage(UiText.Get("Library.RefusedTitle"), text, Tone.Error);
        }
        finally
        {
            IsBusy = false;
            // Reloads on every outcome, so the page matches the machine even after a failure or a
            // refusal.
            await _reload();
        }
        if (done)
        {
            _ui.Notify(new Toast(UiText.Get("Library.AppliedTitle"),
                UiText.Format("Library.AppliedMessage", priorityCount, sessionList.Count), Tone.Success, "★"));
        }
    }

    void Refresh()
    {
        ApplyCommand.Refresh();
        ResetCommand.Refresh();
        AddCommand.Refresh();
    }
}
