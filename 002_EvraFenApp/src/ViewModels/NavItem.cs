/*
 * Immutable navigation entry whose gating values are set only through object initializers.
 */
using EvraFen.Core.Licensing;

namespace EvraFen.App.ViewModels;

/// <summary>Top-level nav entry.</summary>
public sealed partial record NavItem(string Key, string Label, string Icon, IPage Page)
{
    /// <summary>
    /// Null means the entry needs no paid-edition feature.
    /// </summary>
    public EditionFeature? Feature { get; init; }

    /// <summary>
    /// Stored as given; nothing here derives it from Feature.
    /// </summary>
    public bool IsLocked { get; init; }
}
