/*
 * Builds the editor objects behind a tweak's parameters and turns each editor's state into one
 * string and back. `Create` picks a single-choice picker, a checklist or a free-text list editor.
 * It decides from the parameter's kind and the action types in the tweak. Each editor reports its
 * state as `Value`: the chosen value, or the checked or entered items joined by '\n', or null when
 * there are none. `Load` restores that state from the same string. Every edit raises `Value` and
 * then calls the callback given at creation, so the owner can react to the new state.
 */
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Engine;
using EvraFen.Core.Model;

namespace EvraFen.App.ViewModels;

public abstract partial class ParameterViewModel : ObservableObject
{
    private readonly Action _changed;

    protected ParameterViewModel(string tweakId, TweakParameter parameter, Action changed)
    {
        _changed = changed;
        this.Name = parameter.Name;
        // The localized label key joins tweak id and parameter name. For tweak "T" and parameter
        // "mode" the key is "Param.T.mode", and with no text for that key the label falls back to
        // "mode".
        var key = "Param." + tweakId + '.' + parameter.Name;
        this.Label = UiText.Has(key) ? UiText.Get(key) : parameter.Name;
    }

    public string Name { get; }
    public string Label { get; }
    public abstract string? Value { get; }

    /// <summary>
    /// The Choice kind wins whatever actions the tweak has. Otherwise, any IFEO perf-options, QoS
    /// DSCP or GPU preference action selects the text-list editor, with full paths only when a GPU
    /// preference action is present. All other tweaks get the checklist.
    /// </summary>
    public static ParameterViewModel Create(TweakDefinition tweak, TweakParameter parameter, MachineState state, Action changed, IUserInteraction? ui = null) =>
        parameter.Kind == TweakParameterKind.Choice
            ? new ChoiceParameterViewModel(tweak.Id, parameter, changed)
            : tweak.Actions.Any(a => a is IfeoPerfOptionsAction or QosDscpAction or GpuPreferenceAction)
                ? new TextListParameterViewModel(tweak.Id, parameter, changed, ui, tweak.Actions.Any(a => a is GpuPreferenceAction))
                : new ListParameterViewModel(tweak, parameter, state, changed);

    protected void Changed()
    {
        // `Value` is raised before the owner callback runs, so bindings already show the new value
        // when the owner reacts.
        this.Raise(nameof(this.Value));
        _changed();
    }

    public abstract void Load(string? value);
}

public sealed partial record ChoiceOption(string Value, string Label);

public sealed partial class ChoiceParameterViewModel : ParameterViewModel
{
    private ChoiceOption? _selected;

    public ChoiceParameterViewModel(string tweakId, TweakParameter parameter, Action changed) : base(tweakId, parameter, changed)
    {
        List<ChoiceOption> options = [];
        options.AddRange(parameter.Choices.Select(choice =>
        {
            // Choice labels add the choice itself to the parameter key, for example
            // "Param.T.mode.High", and fall back to the raw choice.
            var key = $"Param.{tweakId}.{parameter.Name}.{choice}";
            return new ChoiceOption(choice, UiText.Has(key) ? UiText.Get(key) : choice);
        }));
        Options = new UiList<ChoiceOption>(options);
    }

    public IReadOnlyList<ChoiceOption> Options { get; }
    public ChoiceOption? Selected
    {
        get => _selected;
        // `Changed` runs only when `Set` reports a new value, so assigning the current option
        // again notifies nobody.
        set { if (this.Set(ref _selected, value)) Changed(); }
    }

    public override string? Value => Selected?.Value;

    public override void Load(string? value) =>
        this.Selected = this.Options.FirstOrDefault(o => string.Equals(o.Value, value, StringComparison.Ordinal)) ?? this.Selected;
}

public sealed partial class ListOption : ObservableObject
{
    private readonly Action _changed;
    private bool _isChecked;

    public ListOption(string value, string label, string? detail, bool isChecked, Action changed)
    {
        _changed = changed;
        _isChecked = isChecked;
        this.Value = value;
        this.Label = label;
        this.Detail = detail;
    }

    public string Value { get; }
    public string Label { get; }
    public string? Detail { get; }
    public bool IsChecked
    {
        get => _isChecked;
        // The shared callback fires only when the checked state really changes, so `Load` setting
        // an unchanged box stays silent.
        set { if (this.Set(ref _isChecked, value)) _changed(); }
    }
}

public sealed partial class ListParameterViewModel : ParameterViewModel
{
    public ListParameterViewModel(TweakDefinition tweak, TweakParameter parameter, MachineState state, Action changed)
        : base(tweak.Id, parameter, changed)
    {
        var hardware = state.Profile.Hardware;
        if (tweak.Actions.Any(a => a is StartupItemsAction))
        {
            List<ListOption> options = [];
            // Only enabled, non-protected entries from the CurrentUser, LocalMachine or
            // WindowsFolder locations are offered. They are sorted by name, ignoring case under
            // the current culture, and all start unchecked.
            var sortedStartupItems = (hardware?.StartupItems ?? [])
                .Where(s => s.Enabled && !s.Protected && s.Location is StartupLocation.UserRun or StartupLocation.MachineRun or StartupLocation.MachineRun32)
                .OrderBy(static s => s.Name, StringComparer.CurrentCultureIgnoreCase);
            options.AddRange(sortedStartupItems.Select(s =>
                new ListOption($"{s.Location}|{s.Name}", s.Name, UiText.Get($"Startup.{s.Location}") + " · " + s.Command, false, Changed)));
            Options = new UiList<ListOption>(options);
        }
        else if (parameter.DefaultSource == "gameLibraries")
        {
            List<ListOption> options = [];
            // Each game library starts checked and uses its path as both value and detail.
            options.AddRange((hardware?.GameLibraries ?? []).Select(l => new ListOption(l.Path, l.Launcher, l.Path, true, Changed)));
            Options = new UiList<ListOption>(options);
        }
        else
        {
            Options = [];
        }

        // Every tweak without a startup action gets the "no libraries" text, including the branch
        // with no options at all.
        EmptyText = UiText.Get(tweak.Actions.Any(a => a is StartupItemsAction) ? "Param.NoStartupItems" : "Param.NoLibraries");
    }

    public IReadOnlyList<ListOption> Options { get; }
    public bool IsEmpty => Options.Count == 0;
    public string EmptyText { get; }

    public override string? Value
    {
        get
        {
            List<string> values = this.Options.Where(o => o.IsChecked).Select(o => o.Value).ToList();
            // With nothing checked the result is null, not an empty string. Two checked options
            // give "a\nb".
            return values.Count == 0 ? null : string.Join('\n', values);
        }
    }

    public override void Load(string? value)
    {
        // Every option is set from the parsed set, so options missing from the stored string end
        // up unchecked.
        HashSet<string> selected = (value ?? string.Empty).Split('\n').ToHashSet(StringComparer.Ordinal);
        foreach (var option in this.Options)
            option.IsChecked = selected.Contains(option.Value);
    }
}

public sealed partial class TextListParameterViewModel : ParameterViewModel
{
    public TextListParameterViewModel(string tweakId, TweakParameter parameter, Action changed, IUserInteraction? ui = null, bool fullPaths = false)
        : base(tweakId, parameter, changed)
    {
        // The third argument is true only for a parameter named "executables". Each list edit
        // comes back through `Changed`.
        this.List = new EditableListViewModel(() => this.Changed(), ui, parameter.Name == "executables", fullPaths);
        this.Help = UiText.Get(fullPaths ? "Param.PathListHelp" : "Param.TextListHelp");
    }

    public EditableListViewModel List { get; }
    public string Help { get; }

    public string Text
    {
        get => this.List.Text;
        set => this.List.Text = value;
    }

    public override string? Value => this.List.Values.Count == 0 ? null : string.Join('\n', this.List.Values);

    /// <summary>
    /// Stored values use '\n' as separator and are converted to the platform newline for the text
    /// box. `Value` rebuilds the '\n' form from `List.Values`.
    /// </summary>
    public override void Load(string? value) => this.Text = (value ?? string.Empty).Replace("\n", Environment.NewLine, StringComparison.Ordinal);
}
