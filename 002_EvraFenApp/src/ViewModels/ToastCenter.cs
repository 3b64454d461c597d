/*
 * Keeps at most three notifications on screen. Show appends a view model, drops the oldest past
 * the limit, and starts a timer that removes it after five seconds. The close button and the timer
 * both go through Remove.
 */
using System.Collections.ObjectModel;

namespace EvraFen.App.ViewModels;

public sealed partial class ToastViewModel : Mvvm.ObservableObject
{
}

/// <summary>
/// Pile des notifications affichées, bornée.
/// </summary>
public sealed partial class ToastCenter
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(5);

    private const int Limit = 3;

    private readonly Func<TimeSpan, Task> _delay;

    public ObservableCollection<ToastViewModel> Items { get; } = [];

    public ToastCenter(Func<TimeSpan, Task>? delay = null) => _delay = delay ?? Task.Delay;

    public ToastViewModel Show(Toast toast)
    {
        var item = new ToastViewModel(toast, Remove);
        Items.Add(item);

        // Eviction from the front keeps the newest, so a fourth toast pushes out the first.
        while (Items.Count > Limit)
        {
            Items.RemoveAt(0);
        }

        // The timer is not awaited. If the item was already evicted or closed, the later Remove
        // finds nothing and changes nothing.
        _ = CloseLaterAsync(item);

        return item;
    }

    private async Task CloseLaterAsync(ToastViewModel item)
    {
        await _delay(Lifetime);

        Remove(item);
    }

    private void Remove(ToastViewModel item) => Items.Remove(item);
}
