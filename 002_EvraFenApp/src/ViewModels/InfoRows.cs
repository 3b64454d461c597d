/*
 * Display rows of the audit and Intelect screens: a labelled fact about the machine, and a finding
 * with its level and the two ways to act on it (show the related tweak, open the guide). A row
 * without a related tweak or guide has no command for it.
 */
using EvraFen.App.Mvvm;

namespace EvraFen.App.ViewModels;

/// <summary>One labelled fact about the machine.</summary>
public sealed record InfoLine(string Label, string Value);

/// <summary>One audit finding as shown.</summary>
public sealed record FindingViewModel(StatusText Level, string Text, RelayCommand? ShowTweakCommand, RelayCommand? OpenGuideCommand)
{
    public bool HasTweak => ShowTweakCommand is not null;
    public bool HasGuide => OpenGuideCommand is not null;
}

/// <summary>One figure of the share card: its value and what it counts.</summary>
public sealed record ShareStat(string Value, string Label);
