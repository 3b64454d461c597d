/*
 * Immutable row records for the driver inventory and the tweak list. A tweak row carries the
 * command that shows it, and HasDetail tells the view whether a detail text exists.
 */
using System.Windows.Input;
using EvraFen.App.Localization;
using EvraFen.Texts;

namespace EvraFen.App.ViewModels;

/// <summary>One driver in the inventory.</summary>
public sealed record DriverRow(
    string Name, string Kind, string Provider, string Version, string Date, string Source, StatusText State);

/// <summary>One tweak row with its state and an optional detail.</summary>
public sealed record IntelectTweakRow(string Name, string What, StatusText State, string? Detail, ICommand ShowCommand)
{
    public bool HasDetail => Detail is not null;
}
