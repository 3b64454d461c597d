/*
 * Builds a settings card for one display from the modes the machine reports: the distinct
 * resolutions, largest pixel count first, and for the chosen resolution the distinct refresh rates
 * it offers. Setting Resolution rebuilds Rates, which then sets Rate, and each change refreshes
 * ApplyCommand. The command is enabled only when a complete selected mode differs from the
 * display's current mode, and it hands this card to the apply callback given by the caller.
 */
using System.Collections.ObjectModel;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.Core.Abstractions;
using EvraFen.Core.Model;

namespace EvraFen.App.ViewModels;

public sealed record ResolutionOption(uint Width, uint Height, string Label)
{
    public override string ToString() => Label;
}

public sealed record RateOption(uint Hz, string Label)
{
    public override string ToString() => Label;
}

/// <summary>
/// Carte « écran » : résolution et fréquence, chaque combinaison lue
/// sur la machine.
/// </summary>
public sealed class DisplayCardViewModel : ObservableObject
{
    private readonly IReadOnlyList<DisplayModeOption> _modes;
    private ResolutionOption? _resolution;
    private RateOption? _rate;

    public DisplayCardViewModel(
        int index,
        DisplayModeEntry display,
        IReadOnlyList<DisplayModeOption> modes,
        DisplayInfo? info,
        Func<DisplayCardViewModel, Task> apply)
    {
        Display = display;
        _modes = modes;
        Title = UiText.Format("Tools.DisplayTitle", index);
        Detail = string.Join(" · ", new[] { info?.MonitorName, info?.AdapterName, display.DeviceName }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        IsPrimary = info?.Primary ?? false;
        // Pixel counts are widened to long so width times height cannot overflow uint.
        // DefaultIfEmpty keeps Max from throwing when the mode list is empty.
        var largest = modes.Select(m => (long)m.Width * m.Height).DefaultIfEmpty(0).Max();
        List<ResolutionOption> resolutions = new();
        // Ties in pixel count are broken by width: 1920x1080 and 1440x1440 both give 2073600
        // pixels, so 1920x1080 is listed first. Every resolution whose area equals the largest
        // gets the max label, so both would get it.
        resolutions.AddRange(modes
            .Select(m => (m.Width, m.Height))
            .Distinct()
            .OrderByDescending(m => (long)m.Width * m.Height)
            .ThenByDescending(m => m.Width)
            .Select(m => new ResolutionOption(m.Width, m.Height, UiText.Format(
                (long)m.Width * m.Height == largest ? "Tools.ResolutionMax" : "Tools.Resolution",
                m.Width, m.Height))));
        Resolutions = resolutions;
        // Preselects the display's current resolution, or the largest one if it is absent. The
        // field is set directly rather than through the property, so no rate rebuild happens yet.
        _resolution = Resolutions.FirstOrDefault(r => r.Width == display.Width && r.Height == display.Height)
                      ?? Resolutions.FirstOrDefault();
        // ApplyCommand must exist before BuildRates runs, because setting Rate inside it calls
        // ApplyCommand.Refresh.
        ApplyCommand = new AsyncCommand(
            () => apply(this),
            () => Selected is { } s && s != Current);
        BuildRates(display.Hz);
    }

    public DisplayModeEntry Display { get; }
    public string Title { get; }
    public string Detail { get; }
    public bool IsPrimary { get; }
    public DisplayModeOption Current => new(Display.Width, Display.Height, Display.Hz);
    public string CurrentText => UiText.Format("Tools.Current", Display.Width, Display.Height, Display.Hz);
    public IReadOnlyList<ResolutionOption> Resolutions { get; }
    public ObservableCollection<RateOption> Rates { get; } = [];

    public ResolutionOption? Resolution
    {
        get => _resolution;
        set
        {
            if (Set(ref _resolution, value))
            {
                // Keeps the previously chosen rate if the new resolution supports it; otherwise
                // the highest rate is chosen. Example: with 144 Hz chosen, switching to a
                // resolution offering 120 and 60 selects 120.
                BuildRates(_rate?.Hz ?? Display.Hz);
                ApplyCommand.Refresh();
            }
        }
    }

    public RateOption? Rate
    {
        get => _rate;
        set
        {
            if (Set(ref _rate, value))
            {
                ApplyCommand.Refresh();
            }
        }
    }

    /// <summary>
    /// Null until both a resolution and a rate are chosen, which leaves ApplyCommand disabled.
    /// </summary>
    public DisplayModeOption? Selected => Resolution is { } r && Rate is { } q
        ? new DisplayModeOption(r.Width, r.Height, q.Hz)
        : null;

    public AsyncCommand ApplyCommand { get; }

    /// <summary>
    /// Fréquences annoncées par la machine pour la résolution choisie ; garde
    /// celle demandée, à défaut la plus élevée.
    /// </summary>
    private void BuildRates(uint wanted)
    {
        // Cleared first so that switching resolution never leaves stale rates in the list.
        Rates.Clear();
        if (Resolution is not { } resolution)
        {
            return;
        }
        foreach (var hz in _modes
                     .Where(m => m.Width == resolution.Width && m.Height == resolution.Height)
                     .Select(m => m.Hz)
                     .Distinct()
                     .OrderDescending())
        {
            Rates.Add(new RateOption(hz, UiText.Format("Tools.Rate", hz)));
        }
        // Goes through the Rate setter so that the change is raised and the command is refreshed.
        // This is null when no mode matches the resolution.
        Rate = Rates.FirstOrDefault(r => r.Hz == wanted) ?? Rates.FirstOrDefault();
    }
}
