using System.IO;
using System.Collections.ObjectModel;
using System.Globalization;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Cleaning;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

/// <summary>
/// The <b>Cleaner</b> page: what one pass removes, how much, and what was in use. The
/// <b>Analyze</b> profile only predicts, through the engine's analysis; the other profiles
/// clean, and report per operation what was freed.
///
/// <para>Cleaning asks before it does: the chosen profile lists its operations, and the
/// recycle bin and the component store each ask once more at their own point.</para>
/// </summary>
public sealed class CleanerViewModel : ObservableObject, IPage
{
    public const string PageKey = "cleaner";

    // How long the component store confirmation waits for an answer.
    public static readonly TimeSpan DismConfirmation = TimeSpan.FromSeconds(5);

    private readonly AppEngine _engine;
    private readonly IUserInteraction _ui;
    private CleanerChoice _choice;
    private bool _isBusy;
    private double _progress;
    private string? _resultSize;
    private string? _resultDetail;
    private bool _showShaderWarning;
    private string? _analysisTotal;

    public CleanerViewModel(AppEngine engine, IUserInteraction ui)
    {
        _engine = engine;
        _ui = ui;

        foreach (var choice in Enum.GetValues<CleanerChoice>())
            Modes.Add(new CleanerModeOption(choice,
                UiText.Get($"Cleaner.Mode.{choice}"),
                UiText.Get($"Cleaner.Mode.{choice}.Text"),
                OnMode));
        // Restore sets the toggle without calling OnMode, so _choice keeps its field default here
        // and BuildRows below builds rows for that default. Every other option starts unselected.
        Modes[0].Restore(true);

        // Run stays disabled while a pass is in flight or when the engine has no cleaner services.
        // The IsBusy setter re-evaluates this.
        RunCommand = new AsyncCommand(RunAsync, () => !IsBusy && _engine.CleanerServices is not null);
        BuildRows();
    }

    public string Key => PageKey;

    /// <summary>The profile in force, parsed back from the toggles.</summary>
    public CleanerChoice Choice => _choice;

    /// <summary>What the chosen profile does - the option's own words.</summary>
    public string Description => Modes.First(m => m.Choice == _choice).Description;

    /// <summary>Analysis writes nothing, so it does not ask - it answers.</summary>
    public bool IsAnalysis => _choice == CleanerChoice.Analyze;

    public string RunLabel => UiText.Get(IsAnalysis ? "Cleaner.Analyze" : "Cleaner.Clean");

    public ObservableCollection<CleanerModeOption> Modes { get; } = [];

    /// <summary>
    /// One line per operation of the chosen profile, idle and then live while it runs.
    /// </summary>
    public ObservableCollection<CleanRowViewModel> Rows { get; } = [];

    /// <summary>What would be removed at most, from an analysis - empty until one is run.</summary>
    public ObservableCollection<AnalysisRow> Analysis { get; } = [];

    public string? AnalysisTotal
    {
        get => _analysisTotal;
        private set => Set(ref _analysisTotal, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Refreshes only on a real change, so repeated writes of the same value do not
            // re-query the command.
            if (Set(ref _isBusy, value))
                RunCommand.Refresh();
        }
    }

    /// <summary>0..1, the finished share of the current run.</summary>
    public double Progress
    {
        get => _progress;
        private set => Set(ref _progress, value);
    }

    /// <summary>The result's first line, or null before a pass - e.g. "3.4 GB".</summary>
    public string? ResultSize
    {
        get => _resultSize;
        private set => Set(ref _resultSize, value);
    }

    public string? ResultDetail
    {
        get => _resultDetail;
        private set => Set(ref _resultDetail, value);
    }

    /// <summary>Shown after a pass that cleared shader caches.</summary>
    public bool ShowShaderWarning
    {
        get => _showShaderWarning;
        private set => Set(ref _showShaderWarning, value);
    }

    public string ShaderWarning => UiText.Get("Cleaner.ShaderWarning");

    public AsyncCommand RunCommand { get; }

    /// <summary>Self-refreshing page: the numbers above come from the pass that just ran.</summary>
    public void Update(MachineState state)
    {
    }

    /// <summary>A profile was chosen: releases the others and resets the page to it.</summary>
    private void OnMode(CleanerModeOption option)
    {
        _choice = option.Choice;
        // Restore rather than IsSelected, so releasing the others never re-enters this handler.
        foreach (var other in Modes.Where(m => !ReferenceEquals(m, option)))
            other.Restore(false);

        // Results of the previous pass belong to the previous profile, so they are cleared before
        // the new rows are built.
        ResultSize = null;
        ResultDetail = null;
        ShowShaderWarning = false;
        Progress = 0;
        BuildRows();
        Raise(nameof(Choice));
        Raise(nameof(Description));
        Raise(nameof(IsAnalysis));
        Raise(nameof(RunLabel));
    }

    private void BuildRows()
    {
        Rows.Clear();
        // The Analyze profile has no operation rows. Its output goes to Analysis instead.
        if (IsAnalysis)
            return;
        foreach (var id in CleanerCatalog.Ids(Mode(_choice)))
            Rows.Add(new CleanRowViewModel(id));
    }

    private Task RunAsync() => IsAnalysis ? AnalyzeAsync() : CleanAsync();

    /// <summary>
    /// The engine's prediction per operation - what a pass would remove <i>at most</i>.
    /// Read-only, so it runs without asking.
    /// </summary>
    private async Task AnalyzeAsync()
    {
        IsBusy = true;
        // Cleared before the run, so a failed analysis leaves the list empty rather than showing
        // stale numbers.
        Analysis.Clear();
        AnalysisTotal = null;
        try
        {
            // The analysis runs off the UI thread. The rows are added back on it after the await.
            var analysis = await Task.Run(_engine.AnalyzeCleaner);
            foreach (var estimate in analysis.Categories)
                Analysis.Add(new AnalysisRow(DomainText.CleanOperation(estimate.Id),
                    estimate.Present ? FormatSize(estimate.Bytes) : UiText.Get("Cleaner.AnalysisAbsent"),
                    estimate.Present));
            // Only IO, access and invalid-operation errors become a message. Any other exception
            // leaves this method.
            AnalysisTotal = FormatSize(analysis.TotalBytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _ui.ShowMessage(UiText.Get("Cleaner.FailedTitle"), ex.Message, Tone.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task CleanAsync()
    {
        var mode = Mode(_choice);
        var ids = CleanerCatalog.Ids(mode);

        // Asks first. The confirmation lists the operations by their display names; the
        // recycle bin and the component store are asked about separately below.
        if (!_ui.Confirm(new ConfirmRequest(
                UiText.Format("Cleaner.ConfirmTitle", DomainText.CleanerMode(mode)),
                UiText.Get("Cleaner.ConfirmMessage"),
                [.. ids.Where(id => id != CleanOperationId.RecycleBin
                    && id != CleanOperationId.ComponentStore).Select(DomainText.CleanOperation)],
                UiText.Get("Cleaner.ConfirmButton"))))
            return;

        // The two destructive sub-steps ask once more at their own point.
        bool recycleBin = ids.Contains(CleanOperationId.RecycleBin)
            && _ui.Confirm(new ConfirmRequest(UiText.Get("Cleaner.RecycleTitle"),
                UiText.Get("Cleaner.RecycleMessage"), [], UiText.Get("Cleaner.RecycleButton")));
        // A timed prompt, answered within DismConfirmation. It is asked after the recycle bin,
        // never before.
        bool componentStore = ids.Contains(CleanOperationId.ComponentStore)
            && _ui.ConfirmTimed(new ConfirmRequest(UiText.Get("Cleaner.DismTitle"),
                    UiText.Get("Cleaner.DismMessage"), [], UiText.Get("Cleaner.DismButton"),
                    Destructive: false),
                DismConfirmation);

        // The page resets only after every prompt. Cancelling the first confirmation returns early
        // and leaves the last result on screen.
        IsBusy = true;
        ResultSize = null;
        ResultDetail = null;
        ShowShaderWarning = false;
        Progress = 0;
        foreach (var row in Rows)
            row.Waiting();

        // Progress<T> captures the current synchronization context here, on the UI thread.
        // OnProgress therefore runs there even though Clean runs on a worker.
        var progress = new Progress<CleanProgress>(OnProgress);
        try
        {
            // CancellationToken.None: once started, a pass runs to its end.
            var report = await Task.Run(() => _engine.Clean(mode,
                new CleanOptions(recycleBin, componentStore), progress, CancellationToken.None));
            // The final report overwrites whatever the progress ticks left. Results whose id has
            // no row are ignored.
            foreach (var result in report.Results)
                Rows.FirstOrDefault(r => r.Id == result.Id)?.Done(result.Status, result.BytesFreed);

            // Forced to 1 whether or not the last tick reached it.
            Progress = 1;
            ResultSize = FormatSize(report.BytesFreed);
            var inUse = report.Results.Sum(r => r.FilesInUse);
            // The arguments are done count, total count, files in use and the log path. A missing
            // log becomes an empty string.
            ResultDetail = UiText.Format("Cleaner.ResultDetail",
                report.Results.Count(r => r.Status == CleanStatus.Ok), report.Results.Count, inUse,
                report.LogFile ?? string.Empty);
            ShowShaderWarning = report.ShadersCleared;
            _ui.Notify(new Toast(UiText.Format("Cleaner.ToastTitle", ResultSize),
                UiText.Get("Cleaner.ToastMessage"), Tone.Success, "✦"));
        }
        catch (Exception ex) when (EngineErrors.Describe(ex) is { } failure)
        {
            _ui.ShowMessage(UiText.Get("Cleaner.FailedTitle"), failure, Tone.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Progress from the engine: a tick with a status finishes its row, one without marks it running.</summary>
    private void OnProgress(CleanProgress step)
    {
        var row = Rows.FirstOrDefault(r => r.Id == step.Id);
        if (step.Status is { } status) row?.Done(status, step.BytesFreed);
        else row?.Running();
        // A zero count reads as complete instead of dividing by zero. For example, Index 3 of
        // Count 8 gives 0.375.
        Progress = step.Count == 0 ? 1 : (double)step.Index / step.Count;
    }

    /// <summary>The clean mode the chosen profile maps to.</summary>
    private static CleanerMode Mode(CleanerChoice choice) => choice switch
    {
        CleanerChoice.Full => CleanerMode.Full,
        CleanerChoice.Gaming => CleanerMode.Gaming,
        CleanerChoice.Deep => CleanerMode.Deep,
        _ => CleanerMode.Quick,
    };

    /// <summary>Bytes for display: MB under a gigabyte, GB above.</summary>
    public static string FormatSize(long bytes)
    {
        // 1,048,576 bytes per MB, with 1024 MB as the switch. For example, 5,242,880 bytes gives
        // "5.0" MB, 52,428,800 gives "50" MB, and 3,650,722,202 gives "3.40" GB. Separators follow
        // the current culture.
        double megabytes = bytes / 1_048_576.0;
        return megabytes < 1024
            ? UiText.Format("Cleaner.Megabytes",
                megabytes.ToString(megabytes < 10 ? "0.0" : "0", CultureInfo.CurrentCulture))
            : UiText.Format("Cleaner.Gigabytes", (megabytes / 1024).ToString("0.00", CultureInfo.CurrentCulture));
    }
}

/// <summary>
/// One profile of the selector. Choosing one hands it to the page, which releases the others.
/// </summary>
public sealed class CleanerModeOption : ObservableObject
{
    private readonly Action<CleanerModeOption> _selected;
    private bool _isSelected;

    public CleanerModeOption(CleanerChoice choice, string label, string description,
        Action<CleanerModeOption> selected)
    {
        _selected = selected;
        Choice = choice;
        Label = label;
        Description = description;
    }

    public CleanerChoice Choice { get; }
    public string Label { get; }
    public string Description { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Only a change to true hands the option to the page. Re-clicking a selected option
            // changes nothing, so it does not reset the page.
            if (Set(ref _isSelected, value) && value)
                _selected(this);
        }
    }

    /// <summary>Restores the choice without re-entering the selection rule.</summary>
    public void Restore(bool selected)
    {
        // Writes the field directly so the selection callback is not invoked, then raises the
        // change for the binding.
        _isSelected = selected;
        Raise(nameof(IsSelected));
    }
}

/// <summary>One operation of the clean plan: label, then waiting / running / done-and-size.</summary>
public sealed class CleanRowViewModel : ObservableObject
{
    private StatusText _status = new("—", Tone.Faint);
    private string _size = string.Empty;

    public CleanRowViewModel(CleanOperationId id)
    {
        Id = id;
        Label = DomainText.CleanOperation(id);
    }

    public CleanOperationId Id { get; }
    public string Label { get; }

    public StatusText Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    /// <summary>The freed bytes once done, empty while waiting or in use.</summary>
    public string Size
    {
        get => _size;
        private set => Set(ref _size, value);
    }

    public void Waiting() { Status = new StatusText("—", Tone.Faint); Size = string.Empty; }

    public void Running() => Status = new StatusText(UiText.Get("Cleaner.Running"), Tone.Accent);

    public void Done(CleanStatus status, long bytes)
    {
        // Any status other than done, in use or failed shows faint.
        Status = new StatusText(DomainText.CleanStatus(status), status switch
        {
            CleanStatus.Ok => Tone.Success,
            CleanStatus.Busy => Tone.Warning,
            CleanStatus.Failed => Tone.Error,
            _ => Tone.Faint,
        });
        // A size appears only for a finished operation that freed something. In use, failed or
        // zero bytes leave it blank.
        Size = status == CleanStatus.Ok && bytes > 0 ? CleanerViewModel.FormatSize(bytes) : string.Empty;
    }
}

/// <summary>One analysed operation: its size if present, the engine's own words if absent.</summary>
public sealed record AnalysisRow(string Label, string Size, bool Present);
