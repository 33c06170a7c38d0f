/*
 * Base for view models: Set stores a value and raises PropertyChanged for the calling property
 * only when the value differs, and Changed raises it for any named property.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MelvaLia.Viewer;

public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Changed(name);
        return true;
    }

    protected void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
