/*
 * Backs the memory tool. Refresh pulls a memory snapshot from the engine and raises every derived
 * display property. The purge and DNS-flush commands run engine calls on the thread pool and
 * report through toasts or message boxes. IsBusy is shared by both commands, so neither can start
 * while the other runs, and a purge ends by rereading the snapshot.
 */
using System.Globalization;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;

namespace EvraFen.App.ViewModels.Tools;

public sealed class MemoryToolViewModel : Mvvm.ObservableObject
{
    private readonly AppEngine _engine;
    private readonly IUserInteraction _ui;

    private Core.Abstractions.MemorySnapshot? _memory;
    private bool _isBusy;

    public MemoryToolViewModel(AppEngine engine, IUserInteraction ui)
    {
        _engine = engine;
        _ui = ui;

        PurgeCommand = new AsyncCommand(PurgeAsync, () => !IsBusy);
        FlushDnsCommand = new AsyncCommand(FlushDnsAsync, () => !IsBusy);
    }

    /// <summary>
    /// Every display property falls back to a dash or zero until Refresh has read a snapshot.
    /// </summary>
    public bool IsAvailable => _memory is not null;

    public string TotalText => _memory is null ? "—" : Mo(_memory.TotalBytes);

    public string UsedText => _memory is null
        ? "—"
        : UiText.Format("Tools.Memory.WithPercent", Mo(_memory.UsedBytes),
            Percent(_memory.UsedBytes, _memory.TotalBytes));

    public string FreeText => _memory is null
        ? "—"
        : UiText.Format("Tools.Memory.WithPercent", Mo(_memory.FreeBytes),
            Percent(_memory.FreeBytes, _memory.TotalBytes));

    public string StandbyText => _memory is null
        ? "—"
        : UiText.Format("Tools.Memory.WithPercent", Mo(_memory.StandbyBytes),
            Percent(_memory.StandbyBytes, _memory.TotalBytes));

    /// <summary>
    /// A zero total gives 0 instead of dividing by zero.
    /// </summary>
    public double UsedShare => _memory is { TotalBytes: > 0 } m ? (double)m.UsedBytes / m.TotalBytes : 0;

    public double StandbyShare => _memory is { TotalBytes: > 0 } m ? (double)m.StandbyBytes / m.TotalBytes : 0;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // When Set reports no change, the commands are not re-evaluated.
            if (!Set(ref _isBusy, value))
            {
                return;
            }

            PurgeCommand.Refresh();
            FlushDnsCommand.Refresh();
        }
    }

    public AsyncCommand PurgeCommand { get; }

    public AsyncCommand FlushDnsCommand { get; }

    public void Refresh()
    {
        _memory = _engine.ReadMemory();

        // Each derived property is raised by name, since all of them read _memory directly.
        Raise(nameof(IsAvailable));
        Raise(nameof(TotalText));
        Raise(nameof(UsedText));
        Raise(nameof(FreeText));
        Raise(nameof(StandbyText));
        Raise(nameof(UsedShare));
        Raise(nameof(StandbyShare));
    }

    /// <summary>
    /// Integer division by 1 MiB, then grouped digits: 17,179,869,184 bytes gives 16384, shown as
    /// "16,384" in English.
    /// </summary>
    public static string Mo(ulong bytes) => UiText.Format("Tools.Memory.Mo", (bytes / (1024UL * 1024)).ToString("N0", CultureInfo.CurrentCulture));

    /// <summary>
    /// A zero total gives "0"; otherwise the percent is rounded, so 4 GiB of 16 GiB gives 25.
    /// </summary>
    private static string Percent(ulong part, ulong total)
        => total == 0 ? "0" : (100.0 * part / total).ToString("0", CultureInfo.CurrentCulture);

    private async Task PurgeAsync()
    {
        IsBusy = true;

        try
        {
            // PurgeStandby runs off the UI thread, and the await resumes on the captured context.
            var (before, after) = await Task.Run(_engine.PurgeStandby);

            // The gain counts only when both readings exist and the second is higher. Readings of
            // 1,000,000,000 then 1,500,000,000 give 500,000,000 bytes, shown as 476 Mo; anything
            // else gives 0.
            var gained = before is { } a && after is { } b && b > a ? (ulong)(b - a) : 0;

            _ui.Notify(new Toast(UiText.Get("Tools.Memory.PurgedTitle"), UiText.Format("Tools.Memory.PurgedMessage", Mo(gained)), Tone.Success));
        }
        catch (Exception e) when (EngineErrors.Describe(e) is { } fr)
        {
            // This branch takes any exception that EngineErrors.Describe can word. Access and
            // state errors fall to the next branch with their raw message, and any other exception
            // propagates.
            _ui.ShowMessage(UiText.Get("Tools.RefusedTitle"), fr, Tone.Error);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or InvalidOperationException)
        {
            _ui.ShowMessage(UiText.Get("Tools.RefusedTitle"), e.Message, Tone.Error);
        }
        finally
        {
            // Running in finally re-enables the commands on success or error and rereads the
            // figures even after a failed purge.
            IsBusy = false;
            Refresh();
        }
    }

    private async Task FlushDnsAsync()
    {
        IsBusy = true;

        try
        {
            // A false result shows an error toast with a "!" glyph instead of the default check
            // mark.
            var ok = await Task.Run(_engine.FlushDns);

            _ui.Notify(ok
                ? new Toast(UiText.Get("Tools.Dns.OkTitle"), UiText.Get("Tools.Dns.OkMessage"), Tone.Success)
                : new Toast(UiText.Get("Tools.Dns.FailTitle"), UiText.Get("Tools.Dns.FailMessage"), Tone.Error, "!"));
        }
        catch (Exception e) when (EngineErrors.Describe(e) is { } fr)
        {
            _ui.ShowMessage(UiText.Get("Tools.RefusedTitle"), fr, Tone.Error);
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            _ui.ShowMessage(UiText.Get("Tools.RefusedTitle"), e.Message, Tone.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
