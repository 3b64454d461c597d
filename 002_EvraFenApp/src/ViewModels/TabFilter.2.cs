using EvraFen.App.Mvvm;

namespace EvraFen.App.ViewModels;

/// <summary>
/// Une tab d’un jeu de filtres mutuellement exclusifs : cocher l’une décoche les autres.
/// *Key* identifie la tab, ou « » pour *All*.
/// </summary>
public sealed class TabFilter : ObservableObject
{
    private readonly Action<TabFilter> _selected;
    private bool _isSelected;

    public TabFilter(string key, string label, Action<TabFilter> selected)
    {
        _selected = selected;
        Key = key;
        Label = label;
    }

    public string Key { get; }
    public string Label { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Only a change to true notifies, so the callback can uncheck the other tabs without
            // re-entering itself.
            if (Set(ref _isSelected, value) && value)
            {
                _selected(this);
            }
        }
    }

    /// <summary>La recoche sans prévenir le rappel de sélection.</summary>
    public void Restore() => Set(ref _isSelected, true);
}
