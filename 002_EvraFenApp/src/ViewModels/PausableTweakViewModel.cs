using EvraFen.App.Mvvm;
using EvraFen.Core.Model;

namespace EvraFen.App.ViewModels;

/// <summary>One row of the pause list: a tweak the person can pause while a protected program runs.</summary>
public sealed class PausableTweakViewModel : ObservableObject
{
    private readonly TweakDefinition _definition;
    private bool _isSelected;

    public PausableTweakViewModel(TweakDefinition definition)
    {
        _definition = definition;
    }

    /// <summary>
    /// The row stores only its tick. Id, name and reason are read from the definition on each
    /// access.
    /// </summary>
    public string Id => _definition.Id;

    public string Name => _definition.Name;

    public string Why => _definition.Why;

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }
}
