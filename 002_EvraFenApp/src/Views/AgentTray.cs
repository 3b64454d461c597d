/*
 * Keeps a Windows Forms tray icon in step with a GameSessionAgent. Each Changed event from the
 * agent is posted to the UI dispatcher. There, Refresh rewrites the two disabled status lines and
 * the tooltip, and Announce shows a balloon for every history event newer than the last one
 * announced. Attach swaps the agent and keeps the icon; Dispose unhooks the agent and releases the
 * icon, its menu and its image.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EvraFen.App.Localization;
using EvraFen.Core.Engine;
using EvraFen.Texts;

namespace EvraFen.App.Views;

/// <summary>
/// Tray residency for the daemon: status line, last event, and balloons when a game session starts or ends.
/// </summary>
internal sealed partial class AgentTray : IDisposable
{
    /// <summary>NotifyIcon.Text limit; longer fails with ArgumentOutOfRange.</summary>
    private const int TooltipLimit = 127;

    private const int BalloonMilliseconds = 4000;

    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _status;
    private readonly ToolStripMenuItem _last;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private GameSessionAgent _agent;
    /// <summary>
    /// Checked on every Refresh; when null is passed in, the tray acts as always licensed.
    /// </summary>
    private readonly Func<bool> _licensed;

    /// <summary>Balloons echo fresh events only: old history is never re-announced.</summary>
    private DateTimeOffset _announced = DateTimeOffset.UtcNow;

    public AgentTray(GameSessionAgent agent, Action open, Action quit, Func<bool>? licensed = null)
    {
        _agent = agent;
        _licensed = licensed ?? (() => true);
        // CurrentDispatcher belongs to the constructing thread, so the tray must be built on the
        // UI thread for OnChanged to reach it.
        _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

        _status = new ToolStripMenuItem { Enabled = false };
        _last = new ToolStripMenuItem { Enabled = false };

        var menu = new ContextMenuStrip();
        menu.Items.Add(_status);
        menu.Items.Add(_last);
        menu.Items.Add(new ToolStripSeparator());
        // No icon on Open/Quit: a 16px glyph there reads as a button in a dark menu.
        menu.Items.Add(UiText.Get("Agent.Open"), null, (_, _) => open());
        menu.Items.Add(UiText.Get("Agent.Quit"), null, (_, _) => quit());

        _icon = new NotifyIcon
        {
            Icon = AppIcon(),
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => open();

        agent.Changed += OnChanged;
        Refresh();
    }

    /// <summary>Swaps the daemon while keeping the tray icon, its menu and its handlers.</summary>
    public void Attach(GameSessionAgent agent)
    {
        // The old agent is unhooked first so its later events stop touching this tray; _announced
        // is kept, so the new agent's events at or before it are not ballooned.
        _agent.Changed -= OnChanged;
        _agent = agent;
        agent.Changed += OnChanged;
        Refresh();
    }

    /// <summary>Releases the icon and its menu and stops listening to the daemon.</summary>
    public void Dispose()
    {
        _agent.Changed -= OnChanged;
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Icon?.Dispose();
        _icon.Dispose();
    }

    private static Icon AppIcon()
    {
        // Uses the .exe icon; if extraction fails, the default application icon is clearly better than an empty blank.
        string? exe = Environment.ProcessPath;
        Icon? icon = exe is null ? null : Icon.ExtractAssociatedIcon(exe);

        // Clone gives the tray its own copy, because Dispose disposes whatever icon the tray
        // holds.
        return icon ?? (Icon)SystemIcons.Application.Clone();
    }

    /// <summary>Agent threads and timers raise Changed; the tray is updated on the UI thread.</summary>
    private void OnChanged()
    {
        _dispatcher.BeginInvoke(() =>
        {
            Refresh();
            Announce();
        });
    }

    /// <summary>Balloons announce each session start and end; an end says how long the session ran
    /// and whether it was aborted or corrupted.</summary>
    private void Announce()
    {
        var history = _agent.History;
        // With _announced starting at construction time, history recorded earlier never produces a
        // balloon.
        foreach (var e in history.Where(e => e.At > _announced))
        {
            string title = e.Args.FirstOrDefault() ?? string.Empty;

            switch (e.Code)
            {
                case AgentEventCode.SessionStarted:
                    Balloon(UiText.Format("Agent.BalloonStartTitle", title),
                            UiText.Format("Agent.BalloonStart", _agent.Settings.PauseTweaks.Count));
                    break;
                case AgentEventCode.SessionEnded:
                    // The matched start is the latest SessionStart at or before this end, and with
                    // none the duration reads 0. Example: a start at 20:00:00 and an end at
                    // 20:44:40 give 44.67 minutes, rounded to 45.
                    var start = history.LastOrDefault(h => h.Code == AgentEventCode.SessionStarted && h.At <= e.At);
                    int minutes = start is null ? 0 : (int)Math.Round((e.At - start.At).TotalMinutes);
                    // The end counts as failed when any aborted or corrupted event is stamped at
                    // or after the matched start, or at or after the end itself when no start was
                    // found.
                    bool failed = history.Any(h => h.Code is AgentEventCode.Halted or AgentEventCode.RestoreFailed
                                                   && h.At >= (start?.At ?? e.At));
                    Balloon(UiText.Format("Agent.BalloonEndTitle", title),
                            UiText.Format(failed ? "Agent.BalloonEndFailed" : "Agent.BalloonEnd", minutes));
                    break;
            }
        }

        // The watermark moves to the newest timestamp in the whole history, so each event is
        // announced once; an empty history leaves it unchanged.
        if (history.Count > 0) _announced = history.Max(e => e.At);
    }

    private void Balloon(string title, string text) => _icon.ShowBalloonTip(BalloonMilliseconds, title, text, ToolTipIcon.None);

    private void Refresh()
    {
        string status = DomainText.AgentStatus(_agent.Status);
        IReadOnlyList<string> running = _agent.RunningGames;

        // Example: status Active with games A and B running gives "Active · A, B", and an
        // unlicensed app shows only the pause text.
        _status.Text = !_licensed() ? UiText.Get("Agent.PausedNoKey")
            : running.Count == 0 ? status
            : status + " · " + string.Join(", ", running);

        AgentEvent? last = _agent.History.LastOrDefault();
        _last.Text = last is null
            ? UiText.Get("Agent.NoEvent")
            : $"{last.At.ToLocalTime():HH:mm} · {DomainText.AgentEvent(last)}";
        _last.Visible = true;

        // The tooltip carries the status line, cut to the NotifyIcon limit.
        string tooltip = "EVRAFEN · " + _status.Text;
        // A 130-character tooltip keeps its first 127 characters.
        _icon.Text = tooltip.Length <= TooltipLimit ? tooltip : tooltip[..TooltipLimit];
    }
}
