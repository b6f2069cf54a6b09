/*
 * Avalonia window whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace TalraRel.RLauncher;

public partial class RLauncherView : Window
{
    
    public RLauncherView()
    {
        // Loads the window's XAML; its named controls are unset until this runs.
        InitializeComponent();
    }
}
