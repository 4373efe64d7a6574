/*
 * Base class for view models implementing INotifyPropertyChanged. SetProperty stores a value and
 * raises PropertyChanged only when the default equality comparer sees a difference, and it returns
 * whether the value changed so callers can notify dependent properties. OnPropertiesChanged raises
 * one event per name, in the order given.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace InstanceControl.Windows.App.ViewModels;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the calling property's name when this is called from a setter.
    /// </summary>
    protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(storage, value))
        {
            return false;
        }

        storage = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    protected void OnPropertiesChanged(params string[] propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            OnPropertyChanged(propertyName);
        }
    }
}
