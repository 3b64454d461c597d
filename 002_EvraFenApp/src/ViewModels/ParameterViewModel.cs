using System;
using System.Collections.Generic;
using System.Linq;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Model;

namespace EvraFen.App.ViewModels;

/// <summary>Un parámetro generado de un tweak, listo para la pestaña.</summary>
public abstract class ParameterViewModel : ObservableObject
{
    private readonly Action _changed;

    /// <summary>
    /// Label comes from the key "Param.{tweakId}.{Name}" and falls back to the raw parameter name
    /// when no translation exists.
    /// </summary>
    protected ParameterViewModel(string tweakId, TweakParameter parameter, Action changed)
    {
        _changed = changed;
        Name = parameter.Name;
        var key = "Param." + tweakId + "." + parameter.Name;
        Label = UiText.Has(key) ? UiText.Get(key) : parameter.Name;
    }

    public string Name { get; }
    public string Label { get; }

    /// <summary>El valor que se captura o se aplicará (null = sin valor).</summary>
    public abstract string? Value { get; }

    public abstract void Load(string value);

    /// <summary>
    /// Choice kind always wins. Only non-choice parameters are split between the text list and the
    /// machine-detected checklist.
    /// </summary>
    public static ParameterViewModel Create(TweakDefinition tweak, TweakParameter parameter, MachineState state, Action changed,
        IUserInteraction? ui = null)
        => parameter.Kind == TweakParameterKind.Choice
            ? new ChoiceParameterViewModel(tweak.Id, parameter, changed)
            : // Per-executable tweaks take their executable names as a text list.
              tweak.Actions.Any(a => a is IfeoPerfOptionsAction or QosDscpAction)
                  ? new TextListParameterViewModel(tweak.Id, parameter, changed, ui)
                  : new ListParameterViewModel(tweak, parameter, state, changed);

    /// <summary>
    /// Raises the Value change for bindings first, then notifies the owner. Value is computed, so
    /// the owner reads the new selection.
    /// </summary>
    protected void Changed()
    {
        Raise(nameof(Value));
        _changed();
    }
}

/// <summary>Una opción elegible; la etiqueta sale de las traducciones.</summary>
public sealed record ChoiceOption(string Value, string Label);

/// <summary>Un parámetro de elección única: desplegable.</summary>
public sealed class ChoiceParameterViewModel : ParameterViewModel
{
    private ChoiceOption? _selected;

    public ChoiceParameterViewModel(string tweakId, TweakParameter parameter, Action changed)
        : base(tweakId, parameter, changed)
    {
        var options = new List<ChoiceOption>();
        options.AddRange(parameter.Choices.Select(c =>
        {
            // Each option's label key extends the parameter key with the choice value; an
            // untranslated choice shows its raw value.
            var key = "Param." + tweakId + "." + parameter.Name + "." + c;
            return new ChoiceOption(c, UiText.Has(key) ? UiText.Get(key) : c);
        }));

        Options = options.AsReadOnly();
    }

    public IReadOnlyList<ChoiceOption> Options { get; }

    public ChoiceOption? Selected
    {
        get => _selected;
        // Set reports a change only when the option differs, so reselecting the same option does
        // not notify.
        set { if (Set(ref _selected, value)) Changed(); }
    }

    public override string? Value => Selected?.Value;

    /// <summary>
    /// Ordinal, case-sensitive match. An unknown value keeps the current selection instead of
    /// clearing it.
    /// </summary>
    public override void Load(string value)
        => Selected = Options.FirstOrDefault(o => string.Equals(o.Value, value, StringComparison.Ordinal))
            ?? Selected;
}

/// <summary>Una casilla de una lista de selección múltiple.</summary>
public sealed class ListOption : ObservableObject
{
    private readonly Action _changed;
    private bool _isChecked;

    public ListOption(string value, string label, string? detail, bool isChecked, Action changed)
    {
        _changed = changed;
        _isChecked = isChecked;
        Value = value;          // the internal key (location|name, path...)
        Label = label;          // human text (item name, launcher...)
        Detail = detail;        // secondary line (location and command, path…)
    }

    public string Value { get; }
    public string Label { get; }
    public string? Detail { get; }

    public bool IsChecked
    {
        get => _isChecked;
        // The owner hears only real toggles, not reassignments of the same state.
        set { if (Set(ref _isChecked, value)) _changed(); }
    }
}

/// <summary>
/// Lista de selección múltiple: los elementos detectados en esta máquina
/// (inicio) o las bibliotecas de juegos. El valor se captura como las claves
/// seleccionadas separadas por saltos de línea.
/// </summary>
public sealed class ListParameterViewModel : ParameterViewModel
{
    public ListParameterViewModel(TweakDefinition tweak, TweakParameter parameter, MachineState state, Action changed)
        : base(tweak.Id, parameter, changed)
    {
        var hardware = state.Profile.Hardware;
        if (tweak.Actions.Any(a => a is StartupItemsAction))
        {
            var options = new List<ListOption>();
            // The tweak only ever disables user-session, removable entries.
            options.AddRange((hardware?.StartupItems ?? Array.Empty<StartupItemInfo>())
                .Where(s => s.Enabled && !s.Protected
                            && s.Location <= StartupLocation.UserStartupFolder)
                .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(s => new ListOption(
                    s.Location + "|" + s.Name, s.Name,
                    UiText.Get("Startup." + s.Location) + " · " + s.Command, false, Changed)));
            Options = options.AsReadOnly();
        }
        else if (parameter.DefaultSource == "gameLibraries")
        {
            var options = new List<ListOption>();
            options.AddRange((hardware?.GameLibraries ?? Array.Empty<GameLibraryInfo>())
                .Select(l => new ListOption(l.Path, l.Launcher, l.Path, isChecked: true, Changed)));
            Options = options.AsReadOnly();
        }
        else
        {
            // Any other list parameter has no options, so its Value stays null.
            Options = Array.Empty<ListOption>();
        }

        // Every non-startup list, including the empty fallback, shows the libraries message.
        EmptyText = UiText.Get(tweak.Actions.Any(a => a is StartupItemsAction)
            ? "Param.NoStartupItems" : "Param.NoLibraries");
    }

    public IReadOnlyList<ListOption> Options { get; }

    public bool IsEmpty => Options.Count == 0;
    public string EmptyText { get; }

    public override string? Value
    {
        get
        {
            var selected = Options.Where(o => o.IsChecked).Select(o => o.Value).ToList();
            // Nothing checked gives null rather than an empty string. Two checked keys "a" and "b"
            // give "a\nb".
            return selected.Count == 0 ? null : string.Join('\n', selected);
        }
    }

    public override void Load(string value)
    {
        // Options missing from the value become unchecked and unknown keys are ignored. Each
        // toggle raises its own change.
        var keys = value.Split('\n').ToHashSet(StringComparer.Ordinal);
        foreach (var option in Options)
            option.IsChecked = keys.Contains(option.Value);
    }
}

/// <summary>
/// Lista de ejecutables editable que el usuario (o el fichero de perfil) rellena.
/// El valor une las entradas de la lista, con un nombre de ejecutable por línea.
/// </summary>
public sealed class TextListParameterViewModel : ParameterViewModel
{
    public TextListParameterViewModel(string tweakId, TweakParameter parameter, Action changed, IUserInteraction? ui = null)
        : base(tweakId, parameter, changed)
    {
        List = new EditableListViewModel(Changed, ui, parameter.Name == "executables");
    }

    public EditableListViewModel List { get; }

    public string Help => UiText.Get("Param.TextListHelp");

    public string Text
    {
        get => List.Text;
        set => List.Text = value;
    }

    public override string? Value
        => List.Values.Count == 0 ? null : string.Join('\n', List.Values);

    /// <summary>
    /// Stored values use '\n'. They are shown with the platform newline and joined back with '\n'
    /// by Value.
    /// </summary>
    public override void Load(string value)
        => Text = value.Replace("\n", Environment.NewLine, StringComparison.Ordinal);
}
