/*
 * Turns myth records into cards and shows them on a page filtered by verdict. Each card maps the
 * myth's verdict key to a badge text and tone, and gives every source a command that opens its
 * link. The page builds all cards once. It adds an "All" tab plus one tab for each verdict
 * present. On each tab pick it clears the other tabs' selection and refills the visible `Cards`
 * from the full list.
 */
using System.Collections.ObjectModel;

using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;

namespace EvraFen.App.ViewModels;

public sealed record MythSourceLink(string Title, RelayCommand Open);

public sealed class MythCardViewModel
{
    private readonly Myth _myth;

    public MythCardViewModel(Myth myth, IUserInteraction ui)
    {
        this._myth = myth;
        List<MythSourceLink> links = [];
        // Each lambda captures its own `source`, so every link opens its own `Url` through `ui`.
        links.AddRange(myth.Sources.Select(source => new MythSourceLink(source.Title, new RelayCommand(() => ui.OpenUri(source.Url)))));
        this.Sources = new UiList<MythSourceLink>(links);
    }

    public string Id => this._myth.Id;
    public string Title => this._myth.Title;
    public string Claim => this._myth.Claim;
    public string Reality => this._myth.Reality;
    public string WhenUseful => this._myth.WhenUseful;
    public string Verdict => this._myth.Verdict;
    public string VerdictKey => this._myth.VerdictKey;
    public string VerdictBadge => UiText.Get($"Placebo.Verdict.{this._myth.VerdictKey}");
    /// <summary>
    /// Only Placebo and Harmful show as errors and Forbidden as a warning. Marginal, Contextual,
    /// Other and any unknown key stay neutral.
    /// </summary>
    public Tone VerdictTone => this._myth.VerdictKey switch
    {
        "Placebo" or "Harmful" => Tone.Error,
        "Forbidden" => Tone.Warning,
        _ => Tone.Neutral
    };

    public string Galroza => this._myth.Galroza;
    public Badge Badge => new(VerdictBadge, this.VerdictTone);
    public IReadOnlyList<MythSourceLink> Sources { get; }
}

public sealed partial class PlaceboViewModel : ObservableObject, IPage
{
    public const string PageKey = "placebos";

    private readonly List<MythCardViewModel> _all;
    private string _verdict = string.Empty;

    public ObservableCollection<TabFilter> Filters { get; } = [];
    public ObservableCollection<MythCardViewModel> Cards { get; } = [];

    public PlaceboViewModel(IUserInteraction ui, IReadOnlyList<Myth>? myths = null)
    {
        // With no myths passed in, the embedded catalog is loaded.
        this._all = (myths ?? MythCatalog.LoadEmbedded()).Select(m => new MythCardViewModel(m, ui)).ToList();
        this.Filters.Add(new TabFilter(string.Empty, UiText.Get("Filter.All"), this.OnFilter));
        // Tabs follow this fixed order and appear only for verdicts at least one card has. A card
        // with a key outside the list can be seen only under "All".
        foreach (var key in new[] { "Placebo", "Marginal", "Contextual", "Harmful", "Forbidden", "Other" }.Where(k => this._all.Any(m => m.VerdictKey == k)))
            this.Filters.Add(new TabFilter(key, UiText.Get("Placebo.Tab." + key), this.OnFilter));
        this.Filters[0].Restore();
        // `_verdict` is still empty here, so the first fill shows every card.
        this.ApplyFilter();
    }

    public string Key => PageKey;
    /// <summary>
    /// The summary takes two numbers: the count of all myths and the count of those judged Placebo.
    /// </summary>
    public string Summary => UiText.Format("Placebo.Summary", this._all.Count, this._all.Count(m => m.VerdictKey == "Placebo"));

    /// <summary>
    /// The page depends on no machine state, so updates are ignored.
    /// </summary>
    public void Update(MachineState state) { }

    private void OnFilter(TabFilter filter)
    {
        this._verdict = filter.Key;
        foreach (var f in this.Filters.Where(f => !ReferenceEquals(f, filter))) f.IsSelected = false;
        this.ApplyFilter();
    }

    private void ApplyFilter()
    {
        this.Cards.Clear();
        // An empty verdict key matches every card. Any other key keeps only cards with exactly
        // that verdict.
        foreach (var myth in this._all.Where(m => this._verdict.Length == 0 || m.VerdictKey == this._verdict))
            this.Cards.Add(myth);
    }
}
