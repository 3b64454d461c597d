/*
 * Samples processor, memory and process groups off the UI thread, then keeps one row per process
 * name so that updates change rows in place. From those rows it feeds a filtered and sorted list
 * and a list of at most three heavy closable rows to the page. Update stores the machine state,
 * rebuilds the startup rows from the hardware profile and the journal, and starts a refresh.
 * Closing processes goes through the edition gate, a confirmation, then the engine, and ends with
 * a refresh. Applying startup choices reverts earlier startup cuts, plans and applies a new cut,
 * and always calls the reload delegate. IsBusy is shared by both actions and locks their commands.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Globalization;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Engine;
using EvraFen.Core.Licensing;
using EvraFen.Core.Model;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

/// <summary>Page Processus : usage du processeur et de la mémoire, liste des processus, et programmes lancés au
/// démarrage de Windows.</summary>
public sealed class ProcessesViewModel : ObservableObject, IPage
{
    public const string PageKey = "processes";

    /// <summary>Points gardés pour les courbes, à la cadence de l'auto-actualisation.</summary>
    public const int HistoryLength = 60;

    /// <summary>Combien de « lourds » la page propose de fermer.</summary>
    private const int HeavyShown = 3;

    private readonly AppEngine _engine;
    private readonly IUserInteraction _ui;
    /// <summary>
    /// Awaited in the finally block of ApplyStartupAsync, so it runs after every confirmed startup
    /// attempt, whether it succeeded or not.
    /// </summary>
    private readonly Func<Task> _reload;

    /// <summary>
    /// Last state given to Update. BuildStartup and ContextFor both read it; null means an empty
    /// startup list and a context with no known game names.
    /// </summary>
    private MachineState? _state;
    /// <summary>
    /// Replaced on each Apply; while null, the usage texts show a dash.
    /// </summary>
    private TaskManagerView? _view;
    private MemorySnapshot? _memory;
    private ProcessSort _sort;
    private bool _showStartup;
    /// <summary>
    /// Set before the first await and cleared in finally, so a call that arrives during a sample
    /// returns at once instead of sampling twice.
    /// </summary>
    private bool _refreshing;
    private bool _isBusy;
    /// <summary>
    /// Created only when PrepareCommand is first read, so the Refresh calls on it must tolerate
    /// null.
    /// </summary>
    private AsyncCommand? _prepareCommand;

    /// Une ligne par nom du catalogue ; on la met à jour plutôt que de la recréer, sinon montants et courbes sauteraient.
    private readonly Dictionary<string, ProcessRowViewModel> _rows = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each queue holds at most HistoryLength values, oldest first; the history properties copy
    /// them into a new list on each read.
    /// </summary>
    private readonly Queue<double> _cpuHistory = [];
    private readonly Queue<double> _memoryHistory = [];
    /// <summary>
    /// Never null: the Search setter turns null into an empty string.
    /// </summary>
    private string _search = string.Empty;

    /// <summary>Tous les processus connus, filtrés et triés.</summary>
    public ObservableCollection<ProcessRowViewModel> Rows { get; } = [];

    /// <summary>Les « lourds » : les plus gourmands que l'on peut fermer, jamais les protégés. C'est ce que la page
    /// propose de libérer — et tout ce qu'elle propose.</summary>
    public ObservableCollection<ProcessRowViewModel> HeavyRows { get; } = [];

    /// <summary>Les programmes lancés à l'ouverture de Windows.</summary>
    public ObservableCollection<StartupRowViewModel> StartupRows { get; } = [];

    public ProcessesViewModel(AppEngine engine, IUserInteraction ui, Func<Task> reload)
    {
        _engine = engine;
        _ui = ui;
        _reload = reload;
        SortByCpuCommand = new RelayCommand(() => Sort = ProcessSort.Cpu);
        SortByMemoryCommand = new RelayCommand(() => Sort = ProcessSort.Memory);
        SortByNameCommand = new RelayCommand(() => Sort = ProcessSort.Name);
        // These predicates are checked again whenever RaiseStartup or the IsBusy setter calls
        // Refresh.
        ApplyStartupCommand = new AsyncCommand(ApplyStartupAsync, () => !IsBusy && StartupRows.Any(r => r.IsChanged));
        // Cancel reuses BuildStartup, which recreates every row from _state and so drops all
        // checkbox edits.
        CancelStartupCommand = new RelayCommand(BuildStartup, () => StartupRows.Any(r => r.IsChanged));
    }

    public string Key => PageKey;

    /// <summary>Quand elle est donnée, décide si la fermeture des processus est permise.</summary>
    public EditionGate? Gate { get; set; }

    /// <summary>Vrai s'il y a au moins un processus lourd à proposer.</summary>
    public bool HasHeavy => HeavyRows.Count > 0;

    /// <summary>Choix entre l'onglet des processus et celui du démarrage.</summary>
    public bool ShowProcesses
    {
        get => !_showStartup;
        set
        {
            // Only true has an effect. False is ignored, because the two tabs are switched through
            // ShowStartup.
            if (value)
            {
                ShowStartup = false;
            }
        }
    }

    public bool ShowStartup
    {
        get => _showStartup;
        set
        {
            // Set returns true only on a real change, so ShowProcesses is notified only then.
            if (Set(ref _showStartup, value))
            {
                Raise(nameof(ShowProcesses));
            }
        }
    }

    /// <summary>Recherche rapide dans les tâches. Le texte vide garde toute la liste ; le filtre ne touche pas
    /// aux cartes usage, qui continuent de montrer l'ensemble de la machine.</summary>
    public string Search
    {
        get => _search;
        set
        {
            // Filtering runs at once on each change of text.
            if (Set(ref _search, value ?? string.Empty))
            {
                Arrange();
            }
        }
    }

    /// <summary>Ordre choisi pour la liste — repoussé tel quel à chaque actualisation.</summary>
    public ProcessSort Sort
    {
        get => _sort;
        set
        {
            // The three boolean views drive the sort buttons; Arrange then reorders the visible
            // list.
            if (Set(ref _sort, value))
            {
                Raise(nameof(SortByCpu));
                Raise(nameof(SortByMemory));
                Raise(nameof(SortByName));
                Arrange();
            }
        }
    }

    public bool SortByCpu => Sort == ProcessSort.Cpu;
    public bool SortByMemory => Sort == ProcessSort.Memory;
    public bool SortByName => Sort == ProcessSort.Name;

    /// <summary>
    /// CpuPercent is nullable and is rounded to a whole number. The text shows a dash until a
    /// sample gives a value.
    /// </summary>
    public string CpuText => _view?.CpuPercent is { } p ? UiText.Format("Processes.Percent", p.ToString("0", CultureInfo.CurrentCulture)) : "—";
    public IReadOnlyList<double> CpuHistory => [.. _cpuHistory];

    /// <summary>
    /// The TotalBytes &gt; 0 pattern rules out a missing snapshot and a zero total in one test, and
    /// so prevents a division by zero in the percentage.
    /// </summary>
    public string MemoryText => _memory is { TotalBytes: > 0 } m
        ? UiText.Format("Processes.MemoryValue", Gigabytes(m.UsedBytes), Gigabytes(m.TotalBytes))
        : "—";

    /// <summary>
    /// For example, 12 GiB used of 16 GiB gives 75.0, which formats as "75".
    /// </summary>
    public string MemoryPercentText => _memory is { TotalBytes: > 0 } m
        ? UiText.Format("Processes.Percent", (100.0 * m.UsedBytes / m.TotalBytes).ToString("0", CultureInfo.CurrentCulture))
        : string.Empty;

    public IReadOnlyList<double> MemoryHistory => [.. _memoryHistory];

    /// <summary>
    /// N0 adds the culture's group separators, for example 1,234 threads.
    /// </summary>
    public string CountsText => _view is not { } v ? "—" : UiText.Format("Processes.Counts", v.ProcessCount.ToString("N0", CultureInfo.CurrentCulture), v.ThreadCount.ToString("N0", CultureInfo.CurrentCulture));

    /// <summary>Le temps depuis le dernier démarrage.</summary>
    public string UptimeText => _view is not { } v ? "—" : Uptime(v.Uptime);

    /// <summary>
    /// False until the first sample arrives.
    /// </summary>
    public bool GameRunning => _view?.GameRunning == true;

    /// <summary>Vrai pendant qu'une action agit sur la machine — fermeture des processus, application du démarrage.
    /// Verrouille les boutons d'action : un second passage sur des processus qui s'arrêtent n'y gagne que des
    /// refus, et deux écritures du démarrage ne s'entrelacent pas.</summary>
    public bool IsBusy
    {
        get => _isBusy;
        // A change refreshes both action commands, so their buttons lock and unlock with it.
        private set
        {
            if (Set(ref _isBusy, value))
            {
                ApplyStartupCommand.Refresh();
                _prepareCommand?.Refresh();
            }
        }
    }

    public RelayCommand SortByCpuCommand { get; }
    public RelayCommand SortByMemoryCommand { get; }
    public RelayCommand SortByNameCommand { get; }

    /// <summary>Réécrit les entrées de démarrage d'après les cases.</summary>
    public AsyncCommand ApplyStartupCommand { get; }

    /// <summary>Remet les cases comme à l'ouverture de la liste, sans relire le disque.</summary>
    public RelayCommand CancelStartupCommand { get; }

    /// <summary>Reçoit l'état de la machine ; reconstruit la liste du démarrage et relance une lecture des processus.</summary>
    public void Update(MachineState? state)
    {
        // The state is stored first, because BuildStartup and the refresh's context both read it.
        // The task is discarded, and RefreshAsync handles its own InvalidOperationException.
        _state = state;
        BuildStartup();
        _ = RefreshAsync();
    }

    /// <summary>Relit les processus et la mémoire ; ignoré si une lecture est déjà en cours ou si une action tient la machine.</summary>
    public async Task RefreshAsync()
    {
        if (_refreshing)
        {
            return;
        }

        _refreshing = true;
        try
        {
            // The context is built before Task.Run, so _state is read on the calling thread and
            // not on the worker.
            var context = Context();
            // Both readings run in one worker call. Apply runs after the await.
            var (view, memory) = await Task.Run(() => (_engine.SampleProcesses(context), _engine.ReadMemory()));
            Apply(view, memory);
        }
        catch (InvalidOperationException)
        {
            // Une action tient la machine : on réessaiera au prochain passage.
        }
        finally
        {
            _refreshing = false;
        }
    }

    /// <summary>
    /// When the CPU value or the memory total is missing, 0 is pushed anyway, so both curves keep
    /// the same length and pace.
    /// </summary>
    public void Apply(TaskManagerView view, MemorySnapshot? memory)
    {
        _view = view;
        _memory = memory;
        Push(_cpuHistory, view.CpuPercent ?? 0);
        Push(_memoryHistory, memory is { TotalBytes: > 0 } m ? 100.0 * m.UsedBytes / m.TotalBytes : 0);
        // Each row receives this total; it is 0 when no memory snapshot exists.
        var total = memory?.TotalBytes ?? 0;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in view.Groups)
        {
            seen.Add(group.Name);
            // The existing instance stays in Rows and HeavyRows, so Sync has nothing to replace
            // for it.
            if (_rows.TryGetValue(group.Name, out var row))
            {
                row.Update(group, total);
            }
            else
            {
                // A new row gets EndAsync and RaisePrepare as callbacks into this page.
                _rows[group.Name] = new ProcessRowViewModel(group, total, EndAsync, RaisePrepare);
            }
        }

        // ToList copies the keys first, because removing entries while enumerating the
        // dictionary's keys would throw.
        foreach (var gone in _rows.Keys.Where(k => !seen.Contains(k)).ToList())
        {
            _rows.Remove(gone);
        }

        // The lists are arranged before the notifications, so the bindings see the new rows.
        Arrange();
        foreach (var name in new[]
                 {
                     nameof(CpuText),
                     nameof(CpuHistory),
                     nameof(MemoryText),
                     nameof(MemoryPercentText),
                     nameof(MemoryHistory),
                     nameof(CountsText),
                     nameof(UptimeText),
                     nameof(GameRunning)
                 })
        {
            Raise(name);
        }
    }

    /// <summary>« 1,4 Go » au dessus du gigaoctet, « 820 Mo » en dessous.</summary>
    public static string Size(ulong bytes)
    {
        // Sizes use binary units. For example, 1,610,612,736 bytes gives 1.5 in the GB text, and
        // 860,000,000 bytes divided by 1,048,576 gives 820 in the MB text, truncated rather than
        // rounded.
        const ulong gb = 1024UL * 1024 * 1024;
        const ulong mb = 1024UL * 1024;
        return bytes >= gb
            ? UiText.Format("Processes.Gb", (bytes / (double)gb).ToString("0.0", CultureInfo.CurrentCulture))
            : UiText.Format("Processes.Mb", (bytes / mb).ToString("N0", CultureInfo.CurrentCulture));
    }

    private static string Gigabytes(ulong bytes) => (bytes / (double)(1024UL * 1024 * 1024)).ToString("0.0", CultureInfo.CurrentCulture);

    /// <summary>
    /// For example, 2 days 5 h 30 min gives 2 and 5 to the days text, and 3 h 12 min gives 3 and 12
    /// to the hours text.
    /// </summary>
    private static string Uptime(TimeSpan uptime) => uptime.TotalDays >= 1
        ? UiText.Format("Processes.UptimeDays", (int)uptime.TotalDays, uptime.Hours)
        : UiText.Format("Processes.UptimeHours", (int)uptime.TotalHours, uptime.Minutes);

    /// <summary>
    /// On the 61st value the count reaches 61, which is above 60, so one dequeue drops the oldest
    /// value.
    /// </summary>
    private static void Push(Queue<double> history, double value)
    {
        history.Enqueue(value);
        while (history.Count > HistoryLength)
        {
            history.Dequeue();
        }
    }

    private TaskManagerContext Context() => ContextFor(_state);

    /// <summary>Le contexte des <i>noms connus</i> : les exécutables des jeux installés et les jeux de la session,
    /// plus le PID de l'application elle-même. Sans machine chargée, les noms n'y sont pas : le classement retombe
    /// sur les seuls indices et sur le PID.</summary>
    internal static TaskManagerContext ContextFor(MachineState? loaded)
    {
        var games = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var session = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (loaded is { } m)
        {
            games.UnionWith(m.Games.SelectMany(g => g.Executables).Select(Path.GetFileName)!);
            session.UnionWith(m.SessionSettings.Games);
            games.UnionWith(session);
        }

        return new TaskManagerContext(games, (uint)Environment.ProcessId) { SessionGames = session };
    }

    private void Arrange()
    {
        // The search is trimmed, so text made only of spaces shows the whole list.
        var search = _search.Trim();
        var wanted = _rows.Values
            .Where(r => search.Length == 0 || r.Name.Contains(search, StringComparison.OrdinalIgnoreCase))
            .OrderBy(r => r, Comparer<ProcessRowViewModel>.Create(Compare))
            .ToList();
        Sync(Rows, wanted);

        // The heavy list is built from all rows and ignores the search. It keeps rows flagged
        // Heavy that can be ended, ordered by CPU and then by memory, and takes the first
        // HeavyShown.
        var heavy = _rows.Values
            .Where(r => r.Heavy && r.CanEnd)
            .OrderByDescending(r => r.CpuPercent)
            .ThenByDescending(r => r.MemoryBytes)
            .Take(HeavyShown)
            .ToList();
        Sync(HeavyRows, heavy);
        // Picked reads HeavyRows, so a changed heavy list also changes the prepare text and
        // command.
        Raise(nameof(HasHeavy));
        RaisePrepare();
    }

    /// <summary>Les processus dont la case est cochée — indépendamment du filtre, qui peut les avoir cachés.</summary>
    public IReadOnlyList<ProcessRowViewModel> Picked =>
        [.. HeavyRows.Where(r => r.IsPicked && r.CanEnd)];

    /// <summary>« Libérer les N sélectionné(s) ».</summary>
    public string PrepareText => UiText.Format("Processes.Prepare", Picked.Count);

    public AsyncCommand PrepareCommand => _prepareCommand ??= new AsyncCommand(PrepareAsync, () => !IsBusy && Picked.Count > 0);

    private void RaisePrepare()
    {
        Raise(nameof(PrepareText));
        _prepareCommand?.Refresh();
    }

    /// <summary>Ferme les processus cochés, après une dernière confirmation.</summary>
    private async Task PrepareAsync()
    {
        // Picked is read once, so rows that change during the dialog do not alter this run. A null
        // gate allows the action; only an explicit false blocks it.
        var chosen = Picked;
        if (chosen.Count == 0 || Gate?.Allows(EditionFeature.ProcessPrepare) == false)
        {
            return;
        }

        // Sum has no ulong overload, so the sum goes through double. For example, 1 GiB plus 512
        // MiB gives 1,610,612,736 bytes, which Size shows as 1.5 GB.
        var reclaimed = (ulong)chosen.Sum(r => (double)r.MemoryBytes);
        var confirmed = _ui.Confirm(new ConfirmRequest(
            UiText.Get("Processes.PrepareTitle"),
            UiText.Format(chosen.Count == 1 ? "Processes.PrepareMessageOne" : "Processes.PrepareMessage", chosen.Count, Size(reclaimed)),
            [.. chosen.Select(r => UiText.Format("Processes.PrepareLine", r.DisplayName, r.MemoryText, r.CpuText))],
            UiText.Get("Processes.PrepareConfirm"),
            Destructive: true));
        if (!confirmed)
        {
            return;
        }

        // Busy is set only after confirmation, so a cancelled dialog never locks the buttons.
        IsBusy = true;
        var closed = new List<ProcessRowViewModel>();
        var refused = new List<string>();
        try
        {
            var context = Context();
            // Rows are ended one after another, all with the one context built above.
            foreach (var row in chosen)
            {
                var group = row.Group;
                var report = await Task.Run(() => _engine.EndProcess(group, context));
                // A row counts as closed only with no refusal, nothing denied and nothing failed;
                // any other report lists its display name as refused.
                if (report.Refusal == EndRefusal.None && report.Denied == 0 && report.Failed == 0)
                {
                    closed.Add(row);
                }
                else
                {
                    refused.Add(row.DisplayName);
                }
            }
        }
        catch (Exception e) when (EngineErrors.Describe(e) is { } message)
        {
            _ui.ShowMessage(UiText.Get("Processes.EndRefusedTitle"), message, Tone.Error);
            return;
        }
        finally
        {
            IsBusy = false;
        }

        // Freed memory is the memory the closed rows showed before they were ended.
        var freed = Size((ulong)closed.Sum(r => (double)r.MemoryBytes));
        _ui.Notify(refused.Count == 0
            ? new Toast(UiText.Get("Processes.PreparedTitle"), UiText.Format("Processes.PreparedMessage", closed.Count, freed), Tone.Success, "✓")
            : new Toast(UiText.Get("Processes.PreparedPartialTitle"), UiText.Format("Processes.PreparedPartialMessage", closed.Count, string.Join(", ", refused)), Tone.Warning, "!"));
        // The refresh removes ended processes from the dictionary and both lists.
        await RefreshAsync();
    }

    /// <summary>
    /// Memory order breaks ties by Name, while Name order compares DisplayName by culture. The
    /// default CPU order breaks ties by larger memory.
    /// </summary>
    private int Compare(ProcessRowViewModel a, ProcessRowViewModel b) => Sort switch
    {
        ProcessSort.Memory => (b.MemoryBytes.CompareTo(a.MemoryBytes)) is 0
            ? string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase)
            : b.MemoryBytes.CompareTo(a.MemoryBytes),
        ProcessSort.Name => string.Compare(a.DisplayName, b.DisplayName, StringComparison.CurrentCultureIgnoreCase),
        _ => b.CpuPercent.CompareTo(a.CpuPercent) is 0 ? b.MemoryBytes.CompareTo(a.MemoryBytes) : b.CpuPercent.CompareTo(a.CpuPercent)
    };

    /// <summary>Met la liste d'observation dans l'ordre voulu en ne touchant que ce qu'il faut, pour que la liste défile sans sauter.</summary>
    private static void Sync(ObservableCollection<ProcessRowViewModel> target, List<ProcessRowViewModel> wanted)
    {
        // Removal runs backwards so the indexes still to be visited stay valid.
        for (var i = target.Count - 1; i >= 0; i--)
        {
            if (!wanted.Contains(target[i]))
            {
                target.RemoveAt(i);
            }
        }

        // For example, with target [A,B,C] and wanted [C,A], removing B gives [A,C]. Then C moves
        // from 1 to 0, giving [C,A], and A is already in place.
        for (var i = 0; i < wanted.Count; i++)
        {
            var current = target.IndexOf(wanted[i]);
            if (current < 0)
            {
                target.Insert(i, wanted[i]);
            }
            else if (current != i)
            {
                target.Move(current, i);
            }
        }
    }

    /// <summary>Ferme un processus, après confirmation de l'utilisateur.</summary>
    private async Task EndAsync(ProcessRowViewModel row)
    {
        // The row's own command calls this directly, so CanEnd and the gate are checked again
        // here.
        if (!row.CanEnd || Gate?.Allows(EditionFeature.ProcessPrepare) == false)
        {
            return;
        }

        var group = row.Group;
        var confirmed = _ui.Confirm(new ConfirmRequest(
            UiText.Format("Processes.EndTitle", row.DisplayName),
            UiText.Format(group.Instances.Count > 1 ? "Processes.EndMessageMany" : "Processes.EndMessage", row.DisplayName, group.Instances.Count),
            [UiText.Format("Processes.EndDetail", row.MemoryText, row.CpuText)],
            UiText.Get("Processes.End"),
            Destructive: true));
        if (!confirmed)
        {
            return;
        }

        ProcessEndReport report;
        try
        {
            var context = Context();
            report = await Task.Run(() => _engine.EndProcess(group, context));
        }
        catch (Exception e) when (EngineErrors.Describe(e) is { } message)
        {
            _ui.ShowMessage(UiText.Get("Processes.EndRefusedTitle"), message, Tone.Error);
            return;
        }

        // The cases are tried in order. Refusal comes first, and full success needs at least one
        // ended. Any denial gives a warning, zero ended with zero failed means already gone, and
        // the rest are failures. For example, Ended 2 and Denied 1 gives the denied warning.
        _ui.Notify(report switch
        {
            { Refusal: not EndRefusal.None } => new Toast(UiText.Get("Processes.EndRefusedTitle"), UiText.Get($"Processes.Refusal.{report.Refusal}"), Tone.Warning, "!"),
            { Ended: > 0, Denied: 0, Failed: 0 } => new Toast(UiText.Format("Processes.EndedTitle", row.DisplayName), UiText.Format("Processes.EndedMessage", report.Ended), Tone.Success, "✓"),
            { Denied: > 0 } => new Toast(UiText.Format("Processes.PartialTitle", row.DisplayName), UiText.Format("Processes.DeniedMessage", report.Ended, report.Denied), Tone.Warning, "!"),
            // Le processus s'est arrêté de lui-même : ce n'est ni un refus, ni une erreur.
            { Ended: 0, Failed: 0 } => new Toast(UiText.Format("Processes.EndedTitle", row.DisplayName), UiText.Get("Processes.AlreadyGone"), Tone.Info, "✓"),
            _ => new Toast(UiText.Format("Processes.PartialTitle", row.DisplayName), UiText.Format("Processes.FailedMessage", report.Ended, report.Failed), Tone.Error, "!")
        });
        await RefreshAsync();
    }

    // ─────────────────────────────── Démarrage ───────────────────────────────

    /// <summary>Recrée la liste des programmes lancés à l'ouverture de Windows, d'après le matériel relu. Le journal
    /// dit lesquels l'application a déjà coupés, pour que leur ligne le montre.</summary>
    private void BuildStartup()
    {
        // Cleared first, so without a profile the list stays empty and the summary and commands
        // still update.
        StartupRows.Clear();
        var detected = _state?.Profile.Hardware;
        if (detected is null)
        {
            RaiseStartup();
            return;
        }

        // Holds the (Location, Name) pairs that the journal's tweaks report as cut by the app;
        // tuples compare by value in the set.
        var disabledByUs = StartupManager.DisabledByGalroza(_engine.Context.ReadJournal().State).ToHashSet();
        // Ordering by the negated CanSwitch puts switchable items first, because false sorts
        // before true; names then decide.
        foreach (var item in detected.StartupItems.OrderBy(i => !StartupManager.CanSwitch(i)).ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // Each row calls RaiseStartup back, so the summary and both commands follow every
            // checkbox.
            StartupRows.Add(new StartupRowViewModel(item, disabledByUs.Contains((item.Location, item.Name)), RaiseStartup));
        }

        RaiseStartup();
    }

    private void RaiseStartup()
    {
        ApplyStartupCommand.Refresh();
        CancelStartupCommand.Refresh();
        Raise(nameof(StartupSummary));
    }

    /// <summary>Combien s'allument au démarrage, et combien les cases changent.</summary>
    public string StartupSummary
    {
        get
        {
            var starting = StartupRows.Count(r => r.StartsWithWindows);
            var changed = StartupRows.Count(r => r.IsChanged);
            return changed == 0
                ? UiText.Format("Processes.Startup.Summary", starting)
                : UiText.Format("Processes.Startup.SummaryChanges", starting, changed);
        }
    }

    /// <summary>Réécrit les lancements : d'abord l'annulation des coupures déjà faites, puis un nouveau plan du
    /// tweak de démarrage pour les entrées décochées.</summary>
    private async Task ApplyStartupAsync()
    {
        // Without a loaded state or the catalog tweak, the method returns quietly, before any
        // dialog.
        if (_state is not { } loaded || _engine.Context.Catalog.Find("bg.startup.items") is not { } tweak)
        {
            return;
        }

        var committed = _engine.Context.ReadJournal().State;
        var restore = StartupManager.DisabledByGalroza(committed);
        // Wanted is the whole set of unchecked switchable entries, not only the changes, because
        // the revert below first restores every earlier cut.
        var wanted = StartupRows
            .Where(r => r.CanSwitch && !r.StartsWithWindows)
            .Select(r => (r.Item.Location, r.Item.Name))
            .ToList();

        var confirmed = _ui.Confirm(new ConfirmRequest(
            UiText.Get("Processes.Startup.ConfirmTitle"),
            UiText.Get("Processes.Startup.ConfirmMessage"),
            [.. StartupRows.Where(r => r.IsChanged).Select(r => UiText.Format(r.StartsWithWindows ? "Processes.Startup.WillStart" : "Processes.Startup.WillNotStart", r.Name))],
            UiText.Get("Tools.Apply"),
            Destructive: false));
        if (!confirmed)
        {
            return;
        }

        // Puts the earlier cuts back when the new plan cannot take their place.
        async Task PutBackAsync()
        {
            if (restore.Count == 0)
            {
                return;
            }

            var previous = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal)
            {
                ["bg.startup.items"] = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["items"] = StartupManager.Parameter([.. restore])
                }
            };
            var again = await Task.Run(() => _engine.Plan([tweak], loaded.Profile, previous));
            if (again.ToApply.Any())
            {
                await Task.Run(() => _engine.Apply(again, progress: null));
            }
        }

        IsBusy = true;
        try
        {
            // The revert runs only when the journal holds cuts made by the app.
            if (restore.Count > 0)
            {
                await Task.Run(() => _engine.Revert(new RevertSelection { Ids = ["bg.startup.items"] }, DriftPolicy.Restore, null));
            }

            // With nothing unchecked, only the revert runs, so every earlier cut is lifted.
            if (wanted.Count > 0)
            {
                var parameters = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal)
                {
                    ["bg.startup.items"] = new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["items"] = StartupManager.Parameter(wanted)
                    }
                };
                var plan = await Task.Run(() => _engine.Plan([tweak], loaded.Profile, parameters));
                // An empty ToApply means the plan refused the tweak; the first tweak's reason is
                // shown.
                if (!plan.ToApply.Any())
                {
                    await PutBackAsync();
                    _ui.ShowMessage(UiText.Get("Tools.RefusedTitle"), DomainText.Reason(plan.Tweaks.FirstOrDefault()?.Reason), Tone.Warning);
                    return;
                }

                var report = await Task.Run(() => _engine.Apply(plan, progress: null));
                if (report.HasFailures)
                {
                    await PutBackAsync();
                    _ui.ShowMessage(UiText.Get("Tools.RefusedTitle"), UiText.Get("Processes.Startup.Failed"), Tone.Error);
                    return;
                }
            }

            // The count shown is the number of entries left off at startup.
            _ui.Notify(new Toast(UiText.Get("Processes.Startup.DoneTitle"), UiText.Format("Processes.Startup.DoneMessage", wanted.Count), Tone.Success, "✓"));
        }
        catch (Exception e) when (EngineErrors.Describe(e) is { } message)
        {
            _ui.ShowMessage(UiText.Get("Tools.RefusedTitle"), message, Tone.Error);
        }
        finally
        {
            // Runs on every path after confirmation, including failures and early returns, so the
            // page is reloaded whatever the outcome.
            IsBusy = false;
            await _reload();
        }
    }
}
