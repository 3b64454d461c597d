/*
 * Offers one bench kind for selection, labelled with its localized name upper-cased for the
 * current culture, and reports the kind to the owner's callback when selected.
 */
using System;
using System.Globalization;
using EvraFen.App.Mvvm;
using EvraFen.Bench.Model;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

/// <summary>Кнопка выбора вида теста. Подпись в верхнем регистре.</summary>
public sealed class BenchKindOption : ObservableObject
{
    private readonly BenchKind _kind;
    private readonly Action<BenchKind> _selected;

    public BenchKindOption(BenchKind kind, Action<BenchKind> selected)
    {
        _kind = kind;
        _selected = selected;
    }

    public BenchKind Kind => _kind;

    public string Label => BenchText.Kind(_kind).ToUpper(CultureInfo.CurrentCulture);

    private bool _isSelected;

    public bool IsSelected
    {
        get => _isSelected;
        // The callback runs only when Set returns true and the new value is true; setting false
        // never calls it.
        set { if (Set(ref _isSelected, value) && value) _selected(_kind); }
    }
}
