using EvraFen.App.Mvvm;

namespace EvraFen.App.ViewModels;

/// <summary>
/// Вариант срока ключа; <c>Days == null</c> — бессрочно.
/// </summary>
public sealed class TermOption : ObservableObject
{
    private bool _isSelected;

    public TermOption(string key, string label, int? days, bool isCustom, Action<TermOption> select)
    {
        Key = key;
        Label = label;
        // Null means the key has no expiry.
        Days = days;
        IsCustom = isCustom;
        // The command only hands this option to the callback. IsSelected is not changed here.
        SelectCommand = new RelayCommand(() => select(this));
    }

    /// <summary>Типовой срок или «свой» — разные состояния интерфейса.</summary>
    public bool IsCustom { get; }
    public string Key { get; }
    public string Label { get; }

    /// <summary>Срок в днях; пустой — бессрочно.</summary>
    public int? Days { get; }

    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

    public RelayCommand SelectCommand { get; }
}
