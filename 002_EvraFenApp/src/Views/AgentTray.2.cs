using System.Windows.Forms;

using EvraFen.App.ViewModels;
using EvraFen.Core.Engine;
using EvraFen.Texts;

namespace EvraFen.App.Views;

/// <summary>
/// The agent's presence in the tray: its status, what it last did, and the way back to the window.
/// </summary>
internal sealed class AgentTray : IDisposable
{
    // A hard limit of the taskbar, and where the product name has to survive into every game state.
    private const int TooltipLimit = 127;
    // An upper bound, not a duration: the balloon leaves when the user acts on it.
    private const int BalloonMilliseconds = 4000;

    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _status;
    private readonly ToolStripMenuItem _last;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private GameSessionAgent _agent;
    private readonly Func<bool> _licensed;
    /// <summary>
    /// Starts at construction, so events already in the history when the tray is built never raise
    /// a balloon.
    /// </summary>
    private DateTimeOffset _announced = DateTimeOffset.UtcNow;

    public AgentTray(GameSessionAgent agent, Action open, Action quit, Func<bool>? licensed = null)
    {
        _agent = agent;
        // With no licence check given, the tray behaves as licensed.
        _licensed = licensed ?? (() => true);
        // The same thread as the rest of the window: the presenter builds it on the UI one, while the callbacks
        // below arrive on the tick's.
        _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

        _status = new ToolStripMenuItem { Enabled = false };
        _last = new ToolStripMenuItem { Enabled = false };

        var menu = new ContextMenuStrip();
        menu.Items.Add(_status);
        menu.Items.Add(_last);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Localization.UiText.Get("Agent.Open"), null, (_, _) => open());
        menu.Items.Add(Localization.UiText.Get("Agent.Quit"), null, (_, _) => quit());

        _icon = new NotifyIcon
        {
            Icon = AppIcon(),
            ContextMenuStrip = menu,
            Visible = true,
        };
        // The double click is the way back for a user who does not read the menu.
        _icon.DoubleClick += (_, _) => open();
        agent.Changed += OnChanged;
        Refresh();
    }

    /// The same tray under a newer session, instead of standing up another icon.
    public void Attach(GameSessionAgent agent)
    {
        // Unhooked from the old agent before taking the new one, so a replaced session's changes
        // no longer reach this tray.
        _agent.Changed -= OnChanged;
        _agent = agent;
        agent.Changed += OnChanged;
        Refresh();
    }

    public void Dispose()
    {
        _agent.Changed -= OnChanged;
        // The icon goes before the rest so the tray does not keep a ghost of the product.
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Icon?.Dispose();
        _icon.Dispose();
    }

    /// The product's own mark.
    private static System.Drawing.Icon AppIcon()
    {
        var path = Environment.ProcessPath;
        // A test host has no file to read the mark from; any icon beats a crash out of the constructor.
        return (path is null ? null : System.Drawing.Icon.ExtractAssociatedIcon(path))
               ?? (System.Drawing.Icon)System.Drawing.SystemIcons.Application.Clone();
    }

    // The agent raises this from a timer pool thread; the tray's members belong to the UI thread.
    private void OnChanged() =>
        _dispatcher.BeginInvoke(() =>
        {
            Refresh();
            Announce();
        });

    // The balloon for what just happened.
    private void Announce()
    {
        var history = _agent.History;
        // Only events newer than the last announced one, so each event raises at most one balloon.
        foreach (var e in history.Where(e => e.At > _announced))
        {
            var name = e.Args.FirstOrDefault() ?? string.Empty;
            switch (e.Code)
            {
                case AgentEventCode.Armed:
                    Balloon(
                        Localization.UiText.Format("Agent.BalloonStartTitle", name),
                        Localization.UiText.Format("Agent.BalloonStart", _agent.Settings.PauseTweaks.Count));
                    break;
                case AgentEventCode.Disarmed:
                {
                    // The session's start is the latest Armed event at or before this Disarmed
                    // one; without it the duration reads as zero minutes.
                    var start = history.LastOrDefault(h => h.Code == AgentEventCode.Armed && h.At <= e.At);
                    // Example: Armed at 20:00:00 and Disarmed at 21:29:40 give 89.67 minutes,
                    // shown as 90.
                    var minutes = start is null ? 0 : (int)Math.Round((e.At - start.At).TotalMinutes);
                    // Any failure at or after the start counts, including one recorded later in
                    // the same history; with no start, only failures from the Disarmed event on
                    // count.
                    var failed = history.Any(h =>
                        h.Code is AgentEventCode.OptimizationFailed or AgentEventCode.RestoreFailed &&
                        h.At >= (start?.At ?? e.At));
                    Balloon(
                        Localization.UiText.Format("Agent.BalloonEndTitle", name),
                        Localization.UiText.Format(failed ? "Agent.BalloonEndFailed" : "Agent.BalloonEnd", minutes));
                    break;
                }
            }
        }

        // The mark moves to the newest event even when none raised a balloon, so nothing is
        // announced twice; an empty history leaves it unchanged.
        if (history.Count > 0)
            _announced = history.Max(e => e.At);
    }

    private void Balloon(string title, string text) =>
        _icon.ShowBalloonTip(BalloonMilliseconds, title, text, ToolTipIcon.None);

    private void Refresh()
    {
        // The header's own strings: the tray standing apart is how a user learns the work did NOT stop with the
        // window, so the two places cannot drift.
        var state = DomainText.AgentStatus(_agent.Status);
        var running = _agent.RunningGames;
        // Without a licence the line says so and the running games are not listed.
        _status.Text = !_licensed() ? Localization.UiText.Get("Agent.PausedNoKey")
            : running.Count == 0 ? state
            : state + " · " + string.Join(", ", running);

        var last = _agent.History.LastOrDefault();
        _last.Text = last is null
            ? Localization.UiText.Get("Agent.NoEvent")
            : $"{last.At.ToLocalTime():HH:mm} · {DomainText.AgentEvent(last)}";
        _last.Visible = true;

        var tooltip = "EVRAFEN · " + _status.Text;
        // Example: a 140-character tooltip keeps its first 127 characters; the product name leads,
        // so it always survives the cut.
        _icon.Text = tooltip.Length <= TooltipLimit ? tooltip : tooltip[..TooltipLimit];
    }
}
