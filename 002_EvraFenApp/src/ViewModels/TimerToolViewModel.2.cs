/*
 * Shows the system timer resolution read from the engine and offers a force/reset pair that
 * requests a finer resolution or releases that request. Forced is tracked locally and changes only
 * when the engine call succeeds. Every request, successful or not, ends with Refresh re-reading
 * the timer.
 */
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Abstractions;

using System.Globalization;

namespace EvraFen.App.ViewModels;

/// <summary>Global timer resolution request, toggle-style.</summary>
public sealed class TimerToolViewModel : ObservableObject
{
    readonly AppEngine _engine;
    readonly IUserInteraction _ui;

    TimerResolution? _timer;
    bool _forced;

    public TimerToolViewModel(AppEngine engine, IUserInteraction ui)
    {
        _engine = engine;
        _ui = ui;
        // Force needs a readable timer and no active request; Reset is enabled only while Forced
        // is true.
        ForceCommand = new RelayCommand(() => Request(true), () => _timer is not null && !Forced);
        ResetCommand = new RelayCommand(() => Request(false), () => Forced);
    }

    public bool IsAvailable => _timer is not null;
    public string CurrentText => _timer is null ? "—" : Ms(_timer.Current);
    public string RangeText =>
        _timer is null ? string.Empty : UiText.Format("Tools.Timer.Range", Ms(_timer.Finest), Ms(_timer.Coarsest));

    public bool Forced
    {
        get => _forced;
        private set
        {
            if (Set(ref _forced, value))
            {
                ForceCommand.Refresh();
                ResetCommand.Refresh();
            }
        }
    }

    public RelayCommand ForceCommand { get; }
    public RelayCommand ResetCommand { get; }

    public void Refresh()
    {
        _timer = _engine.ReadTimer();
        Raise(nameof(IsAvailable));
        Raise(nameof(CurrentText));
        Raise(nameof(RangeText));
        // Only ForceCommand depends on _timer; ResetCommand depends only on Forced, whose setter
        // already refreshes it.
        ForceCommand.Refresh();
    }

    /// <summary>
    /// The period is divided by 10,000 and shown with up to three decimals: 5000 gives 0.5 and
    /// 156250 gives 15.625.
    /// </summary>
    public static string Ms(uint period) => UiText.Format("Tools.Timer.Ms", (period / 10000.0).ToString("0.###", CultureInfo.CurrentCulture));

    void Request(bool set)
    {
        try
        {
            var actual = _engine.RequestTimer(5000u, set);
            // Reached only if RequestTimer did not throw, so a failed call leaves Forced
            // unchanged.
            Forced = set;
            _ui.Notify(new Toast(
                UiText.Get(set ? "Tools.Timer.ForcedTitle" : "Tools.Timer.ResetTitle"),
                UiText.Format("Tools.Timer.NowMessage", Ms(actual)),
                set ? Tone.Info : Tone.Neutral,
                Icon: "⏱"));
        }
        catch (Exception exception) when (exception is InvalidOperationException or NotSupportedException)
        {
            _ui.ShowMessage(UiText.Get("Tools.RefusedTitle"), exception.Message, Tone.Error);
        }

        Refresh();
    }
}
