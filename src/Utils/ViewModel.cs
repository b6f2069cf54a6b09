/*
 * Base view model whose RaisePropertyChanged notifies bindings, defaulting the property name to
 * the calling member's name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TalraRel.RLauncher.Utils;

public class ViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public void RaisePropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
