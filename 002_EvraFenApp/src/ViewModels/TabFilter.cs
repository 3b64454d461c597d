/*
 * Represents one list filter chip that reports its own selection to a callback supplied by its
 * owner, and can be marked selected silently.
 */
using EvraFen.App.Mvvm;

namespace EvraFen.App.ViewModels;

/// <summary>
/// Puce de filtre d'une liste.
/// </summary>
public sealed partial class TabFilter : ObservableObject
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
            // The callback runs only when Set reports a change and the new value is true;
            // deselecting never calls it.
            if (Set(ref _isSelected, value) && value)
            {
                _selected(this);
            }
        }
    }

    /// <summary>Sélectionne la puce sans rappeler le filtre.</summary>
    public void Restore() => Set(ref _isSelected, true);
}
