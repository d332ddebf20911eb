/*
 * Base for view models that signal only a refresh of all their properties at once.
 */
using System.ComponentModel;

namespace CalviVik.Manager.ViewModels;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// An empty property name tells bindings that every property changed.
    /// </summary>
    public void RefreshAll() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
}
