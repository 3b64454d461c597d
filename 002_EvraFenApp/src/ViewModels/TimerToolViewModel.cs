/*
 * Reads the system timer resolution from the engine and shows the current period and the allowed
 * range as milliseconds, or placeholders when no reading exists. Force and Reset both go through
 * Request, which asks the engine for a change, records the outcome in Forced, reports it and then
 * re-reads the timer. Forced is tracked only by this view model. It is not read back from the
 * engine, so it reflects this panel's own requests.
 */
using System.Globalization;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Abstractions;

namespace EvraFen.App.ViewModels;

/// <summary>
/// Um tempo de resposta acima de um milissegundo só paga energia quando a CPU está
/// ociosa; um jogo que não cabe a cada parada perde frame por causa disto.
/// </summary>
public sealed partial class TimerToolViewModel : ObservableObject
{
    private readonly AppEngine _engine;
    private readonly IUserInteraction _ui;
    /// <summary>
    /// Null until Refresh runs, or whenever the engine has no reading; all three display properties
    /// and ForceCommand depend on it.
    /// </summary>
    private TimerResolution? _timer;
    private bool _forced;

    public TimerToolViewModel(AppEngine engine, IUserInteraction ui)
    {
        _engine = engine;
        _ui = ui;

        // Force is offered only with a reading and while not forced, and Reset only while forced,
        // so exactly one of them is enabled when a reading exists.
        ForceCommand = new RelayCommand(() => Request(set: true), () => _timer is not null && !Forced);
        ResetCommand = new RelayCommand(() => Request(set: false), () => Forced);
    }

    public bool IsAvailable => _timer is not null;
    public string CurrentText => _timer is null ? "—" : Ms(_timer.Current);
    public string RangeText => _timer is null ? string.Empty : UiText.Format("Tools.Timer.Range", Ms(_timer.Finest), Ms(_timer.Coarsest));

    public bool Forced
    {
        get => _forced;
        private set
        {
            // Set returns true only on a real change, and both commands are refreshed because both
            // CanExecute checks read Forced.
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
        // ResetCommand is not refreshed here, because its CanExecute reads only Forced, which
        // Refresh does not touch.
        ForceCommand.Refresh();
    }

    /// <summary>
    /// Divides the period by 10,000 to get milliseconds, keeping up to three decimals: 5000 gives
    /// 0.5 and 156250 gives 15.625.
    /// </summary>
    public static string Ms(uint period) => UiText.Format("Tools.Timer.Ms", (period / 10_000.0).ToString("0.###", CultureInfo.CurrentCulture));

    private void Request(bool set)
    {
        try
        {
            var taken = _engine.RequestTimer(5_000, set);
            // Set only after RequestTimer returns, so a refused request leaves Forced as it was.
            Forced = set;
            _ui.Notify(new Toast(UiText.Get(set ? "Tools.Timer.ForcedTitle" : "Tools.Timer.ResetTitle"),
                UiText.Format("Tools.Timer.NowMessage", Ms(taken)), set ? Tone.Success : Tone.Neutral, "⏱"));
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException)
        {
            _ui.ShowMessage(UiText.Get("Tools.RefusedTitle"), ex.Message, Tone.Error);
        }
        // Reached after both success and a handled refusal, so the shown period is the engine's
        // actual value rather than the requested one.
        Refresh();
    }
}
