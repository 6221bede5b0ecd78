/*
 * Base for UI-bound objects: Changed with no names raises one event with an empty property name,
 * which tells bindings that every property changed.
 */
using System.ComponentModel;

namespace BelraRex.Ui.Models;

public abstract class Bindable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Changed() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

    protected void Changed(params string[] names)
    {
        foreach (var n in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
