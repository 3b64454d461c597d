/*
 * Lists the machine's QoS rules and adds or removes one executable for Galroza-owned rules. Update
 * must run first, because it stores the MachineState that ChangeAsync needs. A change rebuilds the
 * whole executable list with GamePriority.Merge and asks for confirmation. It then reverts the
 * existing net.qos.dscp tweak and plans and applies it again with the full new list. Every
 * confirmed attempt ends by awaiting the reload delegate.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Globalization;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

/// <param name="Remove">
/// Apenas para regras que a própria Galroza montou, na forma como foram montadas. O que a
/// Galroza não montou a Tools nunca apaga: o mesmo nome pode pertencer a uma ferramenta
/// alheia.
/// </param>
public sealed record QosRuleViewModel(string Name, string App, string Dscp, bool IsGalroza, AsyncCommand? Remove);

public sealed partial class QosToolViewModel : ObservableObject
{
    private readonly AppEngine _engine;
    private readonly IUserInteraction _ui;
    private readonly Func<Task> _reload;
    /// <summary>
    /// Set by Update; while it is null, ChangeAsync returns without doing anything.
    /// </summary>
    private MachineState? _state;
    private bool _isBusy;
    private string _newExecutable = string.Empty;

    public ObservableCollection<QosRuleViewModel> Rules { get; } = new();

    public QosToolViewModel(AppEngine engine, IUserInteraction ui, Func<Task> reload)
    {
        _engine = engine;
        _ui = ui;
        _reload = reload;

        // The same Normalize call gates the command and produces the name it adds, so Add is
        // enabled only when a valid file name results.
        AddCommand = new AsyncCommand(() => ChangeAsync(Normalize(NewExecutable), null), () => !IsBusy && Normalize(NewExecutable) is not null);
        BrowseCommand = new RelayCommand(Browse);
    }

    public bool HasRules => Rules.Count > 0;
    public bool Unreadable { get; private set; }

    public string NewExecutable
    {
        get => _newExecutable;
        set
        {
            // Null is stored as an empty string, so Normalize never sees null from here.
            if (Set(ref _newExecutable, value ?? string.Empty))
            {
                AddCommand.Refresh();
            }
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set { if (Set(ref _isBusy, value)) AddCommand.Refresh(); }
    }

    public AsyncCommand AddCommand { get; }
    public RelayCommand BrowseCommand { get; }

    public void Update(MachineState state)
    {
        _state = state;
        // The list is rebuilt from scratch on each call, and any row Remove command from before is
        // dropped.
        Rules.Clear();

        var rules = _engine.ReadQos();
        // A null result from ReadQos marks the table unreadable and still leaves the list empty.
        Unreadable = rules is null;

        // Sorting on the negated flag puts Galroza rules first, because false orders before true; each
        // group is then sorted by name, ignoring case.
        var ordered = (rules ?? [])
            .OrderBy(r => !AdvancedTools.IsGalrozaRule(r))
            .ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase);

        foreach (var rule in ordered)
        {
            var galroza = AdvancedTools.IsGalrozaRule(rule);
            var exe = rule.AppPath;
            Rules.Add(new QosRuleViewModel(rule.Name,
                exe ?? UiText.Get("Tools.Qos.OtherCondition"),
                rule.Dscp < 0 ? "—" : rule.Dscp.ToString(CultureInfo.CurrentCulture),
                galroza,
                galroza && exe is not null ? new AsyncCommand(() => ChangeAsync(null, exe)) : null));
        }

        Raise(nameof(HasRules));
        Raise(nameof(Unreadable));
    }

    /// <summary>
    /// Nome de arquivo, não de pasta: se funciona para qualquer jogo, a tabela não
    /// precisa conhecê-lo de antemão.
    /// </summary>
    public static string? Normalize(string text)
    {
        // Trims spaces, then quotes, then keeps only the file name. For example, "
        // \"C:\\Games\\Foo.EXE\" " becomes Foo.EXE, kept because the suffix check ignores case.
        // "game" becomes game.exe, and a path ending in a separator yields an empty name and null.
        var name = Path.GetFileName((text ?? string.Empty).Trim().Trim('"'));
        if (name.Length == 0)
        {
            return null;
        }
        if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            name += ".exe";
        }
        // A name that still holds an invalid file name character is rejected as null.
        return name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 ? name : null;
    }

    private void Browse()
    {
        var file = _ui.AskOpenPath(UiText.Get("Library.AddFilter"));
        if (file is not null)
        {
            // Only the file name is kept, matching the per-executable rules that Normalize
            // produces.
            NewExecutable = Path.GetFileName(file);
        }
    }

    private async Task ChangeAsync(string? add, string? remove)
    {
        if (_state is not { } state || _engine.Context.Catalog.Find("net.qos.dscp") is not { } definition)
        {
            return;
        }

        var old = _engine.QosExecutables();
        var list = GamePriority.Merge(old, remove is null ? [] : [remove], add is null ? [] : [add]);
        // The comparison with the current set ignores case, so adding an executable already
        // present, or removing one that is absent, returns before any confirmation.
        if (list.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(old))
        {
            return;
        }

        // A name the engine would refuse stops here, before the revert drops the existing rules.
        if (add is not null && GameSession.GameIssue(add) is { Code: SessionSettingsProblem.GameInvalid } issue)
        {
            _ui.ShowMessage(UiText.Get("Tools.RefusedTitle"), DomainText.SessionIssue(issue), Tone.Warning);
            return;
        }

        // Add takes precedence; callers pass exactly one of the two, so remove is non-null on the
        // other branch.
        var what = add is not null ? UiText.Format("Tools.Qos.ConfirmAdd", add) : UiText.Format("Tools.Qos.ConfirmRemove", remove!);
        if (!_ui.Confirm(new ConfirmRequest(UiText.Get("Tools.Qos.ConfirmTitle"), UiText.Get("Tools.Qos.ConfirmMessage"), [what], UiText.Get("Tools.Apply"))))
        {
            return;
        }

        IsBusy = true;
        var done = false;
        try
        {
            // The old tweak is reverted as a whole and then reapplied with the full list, rather
            // than edited per executable.
            if (old.Count > 0)
            {
                var revert = await Task.Run(() => _engine.Revert(new RevertSelection { Ids = ["net.qos.dscp"] }, DriftPolicy.Keep));
                if (revert.HasFailures)
                {
                    _ui.ShowMessage(UiText.Get("Tools.RefusedTitle"), UiText.Get("Tools.Qos.Failed"), Tone.Error);
                    return;
                }
            }
            // When the merged list is empty, for example after removing the last executable, only
            // the revert runs.
            if (list.Count > 0)
            {
                var parameters = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal)
                {
                    ["net.qos.dscp"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["executables"] = string.Join('\n', list) },
                };
                var plan = await Task.Run(() => _engine.Plan([definition], state.Profile, parameters));
                if (!plan.ToApply.Any())
                {
                    // By this point any earlier rules have already been reverted. The message
                    // shows the first planned tweak's reason, or the reason for null when there is
                    // none.
                    _ui.ShowMessage(UiText.Get("Tools.RefusedTitle"), DomainText.Reason(plan.Tweaks.FirstOrDefault()?.Reason), Tone.Warning);
                    return;
                }
                if ((await Task.Run(() => _engine.Apply(plan))).HasFailures)
                {
                    _ui.ShowMessage(UiText.Get("Tools.RefusedTitle"), UiText.Get("Tools.Qos.Failed"), Tone.Error);
                    return;
                }
            }
            // Reached only when every step succeeded; the early returns above still run the
            // finally block.
            done = true;
            NewExecutable = string.Empty;
        }
        catch (Exception ex) when (EngineErrors.Describe(ex) is { } message)
        {
            _ui.ShowMessage(UiText.Get("Tools.RefusedTitle"), message, Tone.Error);
        }
        finally
        {
            IsBusy = false;
            // Runs on success, refusal and error alike, so the table always reloads after a
            // confirmed attempt.
            await _reload();
        }

        if (done)
        {
            // Shown after the reload, with the number of executables now in the list.
            _ui.Notify(new Toast(UiText.Get("Tools.Qos.DoneTitle"), UiText.Format("Tools.Qos.DoneMessage", list.Count), Tone.Success, "⇅"));
        }
    }
}
