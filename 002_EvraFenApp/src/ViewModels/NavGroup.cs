/*
 * Drives one sidebar group whose header can itself be a page and whose items show when the group
 * is expanded. OpenCommand opens the header through the open callback and expands the group, or
 * just toggles when there is no header. ToggleCommand flips expansion and then reports the group
 * to the optional toggled callback. Follow is fed each page shown; it stores that page's key,
 * which HeaderActive and HasActive are judged against.
 */
using EvraFen.App.Mvvm;

namespace EvraFen.App.ViewModels;

/// <summary>A navigation group of <see cref="Sidebar"/>: a header that IS the action of its level
/// and a list of items when expanded.</summary>
public sealed class NavGroup : ObservableObject
{
    /// <summary>
    /// Invoked only after a toggle through ToggleCommand; expansion set by OpenCommand or Follow
    /// does not reach it.
    /// </summary>
    private readonly Action<NavGroup>? _toggled;
    private NavItem? _header;
    private IReadOnlyList<NavItem> _items = Array.Empty<NavItem>();
    private bool _isExpanded;
    private bool _hasActive;
    /// <summary>
    /// Key of the last page given to Follow; while it is null, HeaderActive stays false.
    /// </summary>
    private string? _activeKey;

    public NavGroup(string key, string label, string icon, bool expanded, Action<NavItem> open,
        Action<NavGroup>? toggled = null)
    {
        Key = key;
        Label = label;
        Icon = icon;
        _isExpanded = expanded;
        _toggled = toggled;
        ToggleCommand = new RelayCommand(() =>
        {
            IsExpanded = !IsExpanded;
            _toggled?.Invoke(this);
        });
        OpenCommand = new RelayCommand(() =>
        {
            // With a header, the click opens that page and forces the group open without calling
            // the toggled callback; without one, the click falls back to a toggle, which does call
            // it.
            if (Header is { } header)
            {
                open(header);
                IsExpanded = true;
            }
            else
                ToggleCommand.Execute(null);
        });
    }

    public string Key { get; }
    public string Label { get; }
    public string Icon { get; }

    public NavItem? Header { get => _header; set => Set(ref _header, value); }
    public IReadOnlyList<NavItem> Items { get => _items; set => Set(ref _items, value); }

    public bool IsExpanded { get => _isExpanded; set => Set(ref _isExpanded, value); }

    /// <summary>Some page of the group is showing.</summary>
    public bool HasActive { get => _hasActive; private set => Set(ref _hasActive, value); }

    /// <summary>The header itself is the current page: its own background, rather than that of an item.</summary>
    public bool HeaderActive => Header is { } header && header.Key == _activeKey;

    /// <summary>True when <paramref name="item"/> is this group's header or one of its items.</summary>
    public bool Contains(NavItem item)
        => Header?.Key == item.Key || Items.Any(i => i.Key == item.Key);

    /// <summary>Registers the page shown so the group announces it even when collapsed and unvisited.</summary>
    /// <remarks>Only a child of the group opens it: selecting its own header leaves it as it is.</remarks>
    public void Follow(NavItem selected)
    {
        _activeKey = selected.Key;
        // Matching is by key only, so a different NavItem instance with the same key still marks
        // the group active.
        HasActive = Contains(selected);
        Raise(nameof(HeaderActive)); // the header is told apart by its key, not by a property of its own

        if (Items.Any(i => i.Key == selected.Key))
            IsExpanded = true;
    }

    public RelayCommand ToggleCommand { get; }
    public RelayCommand OpenCommand { get; }
}
