/*
 * Holds one term offered when issuing, either a catalogue value or a custom length. Its command
 * hands the option back to the select callback given by its owner.
 */
using System;
using EvraFen.App.Localization;
using EvraFen.App.Mvvm;
using EvraFen.App.Services;
using EvraFen.Core.Licensing;

namespace EvraFen.App.ViewModels;

/// <summary>A term offered when issuing: either a catalogue value or a custom length.</summary>
public sealed partial class TermOption : ObservableObject
{
    private bool _isSelected;

    public TermOption(string key, string label, int? days, bool isCustom, Action<TermOption> select)
    {
        Key = key;
        Label = label;
        Days = days;
        IsCustom = isCustom;
        SelectCommand = new RelayCommand(() => select(this));
    }

    public string Key { get; }
    public string Label { get; }
    public int? Days { get; }
    public bool IsCustom { get; }
    /// <summary>
    /// True only for the option whose key is "test".
    /// </summary>
    public bool IsTest => Key == "test";
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value, nameof(IsSelected)); }
    public RelayCommand SelectCommand { get; }
}
