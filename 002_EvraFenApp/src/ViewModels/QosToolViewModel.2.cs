/*
 * Lists the machine's QoS packet-marking rules and lets the user add or remove executables in the
 * GALROZA rule set. Update must run first: it stores the MachineState that ChangeAsync needs and
 * rebuilds Rules from the engine. A change merges the edit into the currently configured
 * executables, asks for confirmation, reverts the existing net.qos.dscp tweak, then plans and
 * applies a new one from the merged list. It finishes by awaiting the reload callback supplied by
 * the owner.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

/// <summary>
/// One of the QoS tool's packet-marking rules.
///
/// Only GALROZA adds and removes rules here. The other packages' rules are shown, with their
/// priority, but no delete button.
/// </summary>
public sealed record QosRuleViewModel(string Name, string App, string Dscp, bool IsGalroza, AsyncCommand? Remove);

public sealed class QosToolViewModel : ObservableObject
{
    readonly AppEngine _engine;
    readonly IUserInteraction _ui;
    readonly Func<Task> _reload;
    /// <summary>
    /// Set by Update; while it is null, ChangeAsync returns without doing anything.
    /// </summary>
    MachineState? _state;
    bool _isBusy;
    /// <summary>
    /// Never null, because the setter turns null into an empty string.
    /// </summary>
    string _newExecutable = string.Empty;

    public ObservableCollection<QosRuleViewModel> Rules { get; } = [];
    public bool HasRules => Rules.Count > 0;
    public bool Unreadable { get; private set; }

    public string NewExecutable
    {
        get => _newExecutable;
        set
        {
            if (Set(ref _newExecutable, value ?? string.Empty))
            {
                AddCommand.Refresh();
            }
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (Set(ref _isBusy, value))
            {
                AddCommand.Refresh();
            }
        }
    }

    public AsyncCommand AddCommand { get; }
    public RelayCommand BrowseCommand { get; }

    public QosToolViewModel(AppEngine engine, IUserInteraction ui, Func<Task> reload)
    {
        _engine = engine;
        _ui = ui;
        _reload = reload;
        // The add button stays disabled while busy, and until the typed text normalizes to a
        // usable file name.
        AddCommand = new AsyncCommand(
            () => ChangeAsync(add: Normalize(NewExecutable), remove: null),
            () => !IsBusy && Normalize(NewExecutable) is not null);
        BrowseCommand = new RelayCommand(Browse);
    }

    public void Update(MachineState state)
    {
        _state = state;
        Rules.Clear();

        // A null result means the rules could not be read: it sets Unreadable and leaves the list
        // empty. An empty result only means there are no rules.
        var entries = _engine.ReadQos();
        Unreadable = entries is null;
        // false sorts before true, so GALROZA rules come first, then by name ignoring case.
        foreach (var rule in (entries ?? [])
                     .OrderBy(r => !AdvancedTools.IsGalrozaRule(r))  // GALROZA's own rules first, then the rest
                     .ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var isGalroza = AdvancedTools.IsGalrozaRule(rule);
            var exe = rule.AppPath;
            // A negative DSCP shows as a dash, and a rule with no application path shows the
            // localized other-condition text. Only GALROZA rules that name an executable get a
            // remove command.
            Rules.Add(new QosRuleViewModel(
                rule.Name,
                exe ?? UiText.Get("Tools.Qos.OtherCondition"),
                rule.Dscp >= 0 ? rule.Dscp.ToString(CultureInfo.CurrentCulture) : "—",
                isGalroza,
                isGalroza && exe is not null ? new AsyncCommand(() => ChangeAsync(add: null, remove: exe)) : null));
        }

        Raise(nameof(HasRules));
        Raise(nameof(Unreadable));
    }

    /// <summary>The last path component, with .exe on it; null when nothing usable is left.</summary>
    public static string? Normalize(string? text)
    {
        // Whitespace is trimmed before quotes, then only the last path component is kept: the text
        // "C:\Games\run"  with surrounding spaces becomes run, then run.exe.
        var name = Path.GetFileName((text ?? string.Empty).Trim().Trim('"'));
        if (name.Length == 0)
        {
            return null;
        }

        // The check ignores case, so game.EXE is kept as it is rather than becoming game.EXE.exe.
        if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            name += ".exe";
        }

        // A name containing any character invalid in a file name yields null, which keeps the add
        // button disabled.
        return name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ? null : name;
    }

    void Browse()
    {
        var picked = _ui.AskOpenPath(UiText.Get("Library.AddFilter"));
        if (picked is not null)
        {
            // Only the file name is kept, so rules are added by executable name wherever the
            // picked file lives.
            NewExecutable = Path.GetFileName(picked);
        }
    }

    async Task ChangeAsync(string? add, string? remove)
    {
        var state = _state;
        if (state is null || _engine.Context.Catalog.Find("net.qos.dscp") is not { } definition)
        {
            return;
        }

        // The change is computed against the executables currently configured in the engine, not
        // against the rows shown in Rules.
        var current = _engine.QosExecutables();
        var next = GamePriority.Merge(current, remove is null ? [] : [remove], add is null ? [] : [add]);
        // Compared ignoring case; an edit that leaves the same set ends here, with no prompt and
        // no reload.
        if (next.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(current))
        {
            return;
        }

        // A name the engine would refuse stops here, before the revert drops the existing rules.
        if (add is not null && GameSession.GameIssue(add) is { Code: SessionSettingsProblem.GameInvalid } issue)
        {
            _ui.ShowMessage(UiText.Get("Tools.RefusedTitle"), DomainText.SessionIssue(issue), Tone.Warning);
            return;
        }

        var headline = add is not null
            ? UiText.Format("Tools.Qos.ConfirmAdd", add)
            : UiText.Format("Tools.Qos.ConfirmRemove", remove);
        // Declining stops here before anything has changed, and the reload is not called because
        // the try block has not been entered.
        if (!_ui.Confirm(new ConfirmRequest(
                UiText.Get("Tools.Qos.ConfirmTitle"),
                UiText.Get("Tools.Qos.ConfirmMessage"),
                [headline],
                UiText.Get("Tools.Apply"))))
        {
            return;
        }

        IsBusy = true;
        var done = false;
        try
        {
            // With no current executables there is no tweak to revert, so this step is skipped.
            if (current.Count > 0)
            {
                var revert = await Task.Run(() => _engine.Revert(new RevertSelection { Ids = ["net.qos.dscp"] }));
                // When the revert fails, nothing new is applied; the finally block still clears
                // the busy flag and reloads.
                if (revert.HasFailures)
                {
                    _ui.ShowMessage(UiText.Get("Tools.RefusedTitle"), UiText.Get("Tools.Qos.Failed"), Tone.Error);
                    return;
                }
            }

            // An empty list stops after the revert, leaving no GALROZA rules.
            if (next.Count > 0)
            {
                // The merged list travels as a single parameter, joined by line feeds, so game.exe
                // and other.exe arrive as two lines.
                var parameters = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal)
                {
                    ["net.qos.dscp"] = new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["executables"] = string.Join('\n', next),
                    },
                };
                var plan = await Task.Run(() => _engine.Plan([definition], state.Profile, parameters));
                // An empty plan means the engine declined the tweak; the first tweak's reason, if
                // there is one, is shown. The revert above stays in effect.
                if (!plan.ToApply.Any())
                {
                    _ui.ShowMessage(UiText.Get("Tools.RefusedTitle"), DomainText.Reason(plan.Tweaks.FirstOrDefault()?.Reason), Tone.Warning);
                    return;
                }

                var report = await Task.Run(() => _engine.Apply(plan));
                if (report.HasFailures)
                {
                    _ui.ShowMessage(UiText.Get("Tools.RefusedTitle"), UiText.Get("Tools.Qos.Failed"), Tone.Error);
                    return;
                }
            }

            // Set only when every step succeeded, including the case where the merged list is
            // empty and only the revert ran.
            done = true;
            NewExecutable = string.Empty;
        }
        catch (Exception exception) when (EngineErrors.Describe(exception) is { } message)
        {
            _ui.ShowMessage(UiText.Get("Tools.RefusedTitle"), message, Tone.Error);
        }
        finally
        {
            IsBusy = false;
            // Awaited inside finally, so the reload follows every outcome of the try block,
            // including its early returns, and comes before the success toast or any escaping
            // exception.
            await _reload();
        }

        // The toast is shown only after the reload has finished, and its count is the size of the
        // merged list.
        if (done)
        {
            _ui.Notify(new Toast(
                UiText.Get("Tools.Qos.DoneTitle"),
                UiText.Format("Tools.Qos.DoneMessage", next.Count),
                Tone.Success,
                Icon: "⇅"));
        }
    }
}
