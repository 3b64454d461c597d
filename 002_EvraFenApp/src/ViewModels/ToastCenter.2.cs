/*
 * Keeps a short list of visible toasts. Each Show appends one, drops the oldest beyond three, and
 * schedules its removal after five seconds through an injectable delay.
 */
using System.Collections.ObjectModel;

namespace EvraFen.App.ViewModels;

/// <summary>Shows at most a few toasts at once and closes each after a fixed lifetime.</summary>
public sealed class ToastCenter
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(5);

    const int Limit = 3;

    readonly Func<TimeSpan, Task> _delay;

    public ObservableCollection<ToastViewModel> Items { get; } = [];

    public ToastCenter(Func<TimeSpan, Task>? delay = null)
    {
        _delay = delay ?? (t => Task.Delay(t));
    }

    public ToastViewModel Show(Toast toast)
    {
        var item = new ToastViewModel(toast, Remove);
        Items.Add(item);
        while (Items.Count > Limit)
        {
            Items.RemoveAt(0);
        }

        _ = CloseLaterAsync(item);
        return item;
    }

    async Task CloseLaterAsync(ToastViewModel item)
    {
        await _delay(Lifetime);
        Remove(item);
    }

    /// <summary>
    /// Removing an item that the limit already dropped does nothing, so a late timer has no effect.
    /// </summary>
    void Remove(ToastViewModel item) => Items.Remove(item);
}
