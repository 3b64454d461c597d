/*
 * Base of every view model: raises PropertyChanged for a named property, and Set stores a new
 * value and raises the change only when the value really differs, reporting whether it did.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace EvraFen.App.Mvvm;

/// <summary>A bindable object: change notification for its properties.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raises the change of one property, read again by every binding on it.</summary>
    protected void Raise(string? propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Stores the value and raises the change when it differs from the stored one; returns
    /// whether it changed.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        Raise(propertyName);
        return true;
    }
}
