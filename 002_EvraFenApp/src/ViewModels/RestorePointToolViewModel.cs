/*
 * Shows the most recent restore point and creates a new one on request. Creation sets IsBusy,
 * which disables the command, then calls the engine on a worker thread. The outcome becomes a
 * toast, and the finally block clears busy and reloads the latest point, so the text updates after
 * every attempt.
 */
using System.Globalization;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Abstractions;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

public sealed class RestorePointToolViewModel : ObservableObject
{
    private readonly AppEngine _engine;
    private readonly IUserInteraction _ui;
    /// <summary>
    /// Null until LoadAsync completes, and shown as a dash meanwhile.
    /// </summary>
    private RestorePointQuery? _latest;
    private bool _isBusy;

    public RestorePointToolViewModel(AppEngine engine, IUserInteraction ui)
    {
        _engine = engine;
        _ui = ui;
        CreateCommand = new AsyncCommand(CreateAsync, () => !IsBusy);
    }

    public string LatestText => _latest switch
    {
        null => "—",
        { Readable: false } => UiText.Get("Tools.RestorePoint.Unreadable"),
        { Latest: { } info } => UiText.Format("Tools.RestorePoint.Latest", info.CreatedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture), info.Description),
        _ => UiText.Get("Tools.RestorePoint.None"),
    };

    public bool IsBusy
    {
        get => _isBusy;
        private set { if (Set(ref _isBusy, value)) CreateCommand.Refresh(); }
    }

    public AsyncCommand CreateCommand { get; }

    public async Task LoadAsync()
    {
        _latest = await Task.Run(_engine.LatestRestorePoint);
        Raise(nameof(LatestText));
    }

    private async Task CreateAsync()
    {
        IsBusy = true;
        try
        {
            string? detail = null;
            // The lambda writes to the captured local through out, so detail holds the engine's
            // text once the await returns.
            var outcome = await Task.Run(() => _engine.CreateRestorePoint(out detail));
            _ui.Notify(outcome switch
            {
                RestorePointOutcome.Requested => new Toast(UiText.Get("Tools.RestorePoint.DoneTitle"), UiText.Get("Tools.RestorePoint.DoneMessage"), Tone.Success, "✓"),
                RestorePointOutcome.Disabled => new Toast(UiText.Get("Tools.RestorePoint.FailTitle"), UiText.Get("Tools.RestorePoint.Disabled"), Tone.Warning, "!"),
                _ => new Toast(UiText.Get("Tools.RestorePoint.FailTitle"), UiText.Format("Tools.RestorePoint.Failed", detail ?? "—"), Tone.Error, "!"),
            });
        }
        catch (Exception ex) when (EngineErrors.Describe(ex) is { } message)
        {
            _ui.ShowMessage(UiText.Get("Tools.RefusedTitle"), message, Tone.Error);
        }
        finally
        {
            IsBusy = false;
            await LoadAsync();
        }
    }
}
