/*
 * Shows one memory snapshot as formatted text and bar shares, and runs two engine actions, a
 * standby purge and a DNS flush, off the UI thread. Every display property is computed from the
 * single _memory snapshot, so Refresh must re-read it and raise each of them. The busy flag
 * disables both commands while either action runs. A purge ends by calling Refresh so the figures
 * show its effect.
 */
using System.ComponentModel;
using System.Globalization;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

public sealed class MemoryToolViewModel : ObservableObject
{
    readonly AppEngine _engine;
    readonly IUserInteraction _ui;

    /// <summary>
    /// Null until Refresh has read a snapshot, or when the engine returns none; every text then
    /// shows a dash and both shares are 0.
    /// </summary>
    MemorySnapshot? _memory;
    bool _isBusy;

    public MemoryToolViewModel(AppEngine engine, IUserInteraction ui)
    {
        _engine = engine;
        _ui = ui;
        PurgeCommand = new AsyncCommand(PurgeAsync, () => !IsBusy);
        FlushDnsCommand = new AsyncCommand(FlushDnsAsync, () => !IsBusy);
    }

    public bool IsAvailable => _memory is not null;
    public string TotalText => _memory is null ? "—" : Mo(_memory.TotalBytes);
    public string UsedText =>
        _memory is null ? "—" : UiText.Format("Tools.Memory.WithPercent", Mo(_memory.UsedBytes), Percent(_memory.UsedBytes, _memory.TotalBytes));

    public string FreeText =>
        _memory is null ? "—" : UiText.Format("Tools.Memory.WithPercent", Mo(_memory.FreeBytes), Percent(_memory.FreeBytes, _memory.TotalBytes));

    public string StandbyText =>
        _memory is null ? "—" : UiText.Format("Tools.Memory.WithPercent", Mo(_memory.StandbyBytes), Percent(_memory.StandbyBytes, _memory.TotalBytes));

    /// <summary>
    /// Fractions from 0 to 1 for the bars; a zero total gives 0 rather than dividing by zero.
    /// </summary>
    public double UsedShare => _memory is { TotalBytes: > 0 } m ? (double)m.UsedBytes / m.TotalBytes : 0;
    public double StandbyShare => _memory is { TotalBytes: > 0 } m ? (double)m.StandbyBytes / m.TotalBytes : 0;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Set returns true only on a real change, and only then are both commands told to
            // re-query their !IsBusy condition.
            if (Set(ref _isBusy, value))
            {
                PurgeCommand.Refresh();
                FlushDnsCommand.Refresh();
            }
        }
    }

    public AsyncCommand PurgeCommand { get; }
    public AsyncCommand FlushDnsCommand { get; }

    public void Refresh()
    {
        _memory = _engine.ReadMemory();
        foreach (var name in new[]
                 {
                     nameof(IsAvailable), nameof(TotalText), nameof(UsedText), nameof(FreeText),
                     nameof(StandbyText), nameof(UsedShare), nameof(StandbyShare)
                 })
        {
            Raise(name);
        }
    }

    /// <summary>
    /// Integer division truncates to whole mebibytes before digit grouping: 3,221,225,472 bytes
    /// gives 3072, and anything under 1,048,576 bytes gives 0.
    /// </summary>
    public static string Mo(ulong bytes) => UiText.Format("Tools.Memory.Mo", (bytes / (1024UL * 1024)).ToString("N0", CultureInfo.CurrentCulture));

    /// <summary>
    /// Rounded to a whole number: 4 GiB out of 16 GiB gives "25", and a zero total gives "0".
    /// </summary>
    static string Percent(ulong part, ulong total) => total == 0 ? "0" : (100.0 * part / total).ToString("0", CultureInfo.CurrentCulture);

    async Task PurgeAsync()
    {
        IsBusy = true;
        try
        {
            var (before, after) = await Task.Run(_engine.PurgeStandby);
            // Only a rise from before to after counts; a missing reading or a drop reports 0
            // freed.
            var freed = before is { } b && after is { } a && a > b ? a - b : 0UL;
            _ui.Notify(new Toast(UiText.Get("Tools.Memory.PurgedTitle"), UiText.Format("Tools.Memory.PurgedMessage", Mo(freed)), Tone.Success, Icon: "✓"));
        }
        catch (Exception exception) when (EngineErrors.Describe(exception) is { } message)
        {
            _ui.ShowMessage(UiText.Get("Tools.RefusedTitle"), message, Tone.Error);
        }
        catch (Exception exception) when (exception is InvalidOperationException or UnauthorizedAccessException)
        {
            // Reached only for these two types when Describe returned null; any other exception
            // escapes the command after finally has run.
            _ui.ShowMessage(UiText.Get("Tools.RefusedTitle"), exception.Message, Tone.Error);
        }
        finally
        {
            // Runs on success and on failure, so the commands are re-enabled and the figures
            // re-read after every purge attempt.
            IsBusy = false;
            Refresh();
        }
    }

    async Task FlushDnsAsync()
    {
        IsBusy = true;
        try
        {
            var ok = await Task.Run(_engine.FlushDns);
            _ui.Notify(ok
                ? new Toast(UiText.Get("Tools.Dns.OkTitle"), UiText.Get("Tools.Dns.OkMessage"), Tone.Success, Icon: "✓")
                : new Toast(UiText.Get("Tools.Dns.FailTitle"), UiText.Get("Tools.Dns.FailMessage"), Tone.Error, Icon: "!"));
        }
        catch (Exception exception) when (EngineErrors.Describe(exception) is { } message)
        {
            _ui.ShowMessage(UiText.Get("Tools.RefusedTitle"), message, Tone.Error);
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
            _ui.ShowMessage(UiText.Get("Tools.RefusedTitle"), exception.Message, Tone.Error);
        }
        finally
        {
            // Unlike a purge, a flush does not re-read the memory figures.
            IsBusy = false;
        }
    }
}
