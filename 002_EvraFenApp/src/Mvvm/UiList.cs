/*
 * A read-only list handed to the views: the items are fixed when it is built.
 */
using System.Collections.ObjectModel;

namespace EvraFen.App.Mvvm;

/// <summary>A fixed list for binding.</summary>
public sealed class UiList<T>(IList<T> items) : ReadOnlyCollection<T>(items);
