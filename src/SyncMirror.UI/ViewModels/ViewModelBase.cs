/*
 * Supplies property-change notification. SetProperty stores a value and raises PropertyChanged
 * under the caller's property name only when Equals finds a difference, and it returns whether the
 * value changed so that setters can notify dependent properties.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SyncMirror.UI.ViewModels;

public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
