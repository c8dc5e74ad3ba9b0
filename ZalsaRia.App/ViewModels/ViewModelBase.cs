/*
 * Base for view models that raise PropertyChanged, with the property name supplied by the compiler
 * from the calling member.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZalsaRia.App.ViewModels;

public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values, per the type's default comparer, leave the field alone and raise no event;
        // the result tells the caller whether anything changed.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    protected void Notify([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
