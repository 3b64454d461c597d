/*
 * One entry of an editable list: its value and the command that takes it out of the list.
 */
using EvraFen.App.Mvvm;

namespace EvraFen.App.ViewModels;

/// <summary>An entry of an <see cref="EditableListViewModel"/>.</summary>
public sealed record EditableListItem(string Value, RelayCommand Remove);
