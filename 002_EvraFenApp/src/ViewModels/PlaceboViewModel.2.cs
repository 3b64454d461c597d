/*
 * Builds a filterable catalogue of myth cards. Each Myth becomes a MythCardViewModel whose source
 * links open their URL through the user interaction service. PlaceboViewModel keeps the full list
 * and exposes only the matching subset in Cards. Filter tabs are created once: an "all" tab plus
 * one tab for each verdict key that occurs in the catalogue. Choosing a tab stores its key,
 * deselects the other tabs and rebuilds Cards.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;

namespace EvraFen.App.ViewModels;

public sealed record MythSourceLink(string Title, RelayCommand Open);

/// <summary>Una tarjeta de la tabla.</summary>
public sealed class MythCardViewModel
{
    private readonly Myth _m;

    public MythCardViewModel(Myth myth, IUserInteraction ui)
    {
        _m = myth;
        var links = new List<MythSourceLink>();
        // Each command captures its own source, so running it opens that source's Url.
        links.AddRange(myth.Sources.Select(s => new MythSourceLink(s.Title, new RelayCommand(() => ui.OpenUri(s.Url)))));
        Sources = links.AsReadOnly();
    }

    public string Id => _m.Id;
    public string Title => _m.Title;
    public string Claim => _m.Claim;
    public string Reality => _m.Reality;
    public string WhenUseful => _m.WhenUseful;
    public string Verdict => _m.Verdict;
    public string VerdictKey => _m.VerdictKey;
    public string VerdictBadge => UiText.Get("Placebo.Verdict." + _m.VerdictKey);

    /// <summary>
    /// Placebo and Harmful map to an error tone and Forbidden to a warning tone; every other key,
    /// including Marginal, Contextual and Other, is neutral.
    /// </summary>
    public Tone VerdictTone => _m.VerdictKey switch
    {
        "Placebo" or "Harmful" => Tone.Error,
        "Forbidden" => Tone.Warning,
        _ => Tone.Neutral,
    };

    public string Galroza => _m.Galroza;
    public Badge Badge => new(VerdictBadge, VerdictTone);

    /// <summary>Las fuentes, ya con su comando de abrir en el navegador.</summary>
    public IReadOnlyList<MythSourceLink> Sources { get; }
}

public sealed class PlaceboViewModel : ObservableObject, IPage
{
    public const string PageKey = "placebos";
    private readonly List<MythCardViewModel> _all;
    private string _verdict = string.Empty;

    public PlaceboViewModel(IUserInteraction ui, IReadOnlyList<Myth>? myths = null)
    {
        // When no myths are passed in, the embedded catalogue is loaded instead.
        _all = (myths ?? MythCatalog.LoadEmbedded()).Select(m => new MythCardViewModel(m, ui)).ToList();

        // Primer filtro = todas.
        Filters.Add(new TabFilter(string.Empty, UiText.Get("Filter.All"), OnFilter));
        foreach (var key in new[] { "Placebo", "Marginal", "Contextual", "Harmful", "Forbidden", "Other" })
        {
            // Verdicts with no cards get no tab, so a catalogue holding only Placebo myths yields
            // just the "all" and Placebo tabs. Cards with keys outside this list still show under
            // "all".
            if (!_all.Any(m => m.VerdictKey == key)) continue;
            Filters.Add(new TabFilter(key, UiText.Get("Placebo.Tab." + key), OnFilter));
        }

        // The first tab has the empty key, and _verdict also starts empty, so the first
        // ApplyFilter shows every card.
        Filters[0].Restore();
        ApplyFilter();
    }

    public string Key => PageKey;

    public ObservableCollection<TabFilter> Filters { get; } = new();
    public ObservableCollection<MythCardViewModel> Cards { get; } = new();

    public string Summary => UiText.Format("Placebo.Summary", _all.Count,
        _all.Count(m => m.VerdictKey == "Placebo"));

    public void Update(MachineState state)
    {
        // El catálogo es estático: sin estado que refrescar.
    }

    private void OnFilter(TabFilter filter)
    {
        _verdict = filter.Key;
        // Only the other tabs are cleared here; the chosen tab's own state is left to TabFilter.
        foreach (var f in Filters.Where(f => f != filter)) f.IsSelected = false;
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // Cards is rebuilt from scratch in catalogue order, and an empty _verdict matches every
        // card.
        Cards.Clear();
        foreach (var c in _all.Where(m => _verdict.Length == 0 || m.VerdictKey == _verdict))
            Cards.Add(c);
    }
}
