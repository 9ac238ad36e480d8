/*
 * Builds the profiles editor control and binds it to a view model over the profile library and
 * callbacks.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Quaviren.Settings.Profiles;

namespace Quaviren.Supervisor.SettingsEditor;

public partial class ProfilesEditor : UserControl
{
    public ProfilesEditor(ProfileLibrary library, Action relaunch, Action close, Func<Profile, Task<bool>> confirmDelete)
    {
        InitializeComponent();
        // Every constructor argument is passed straight to the view model, which becomes the
        // binding context.
        DataContext = new ProfilesViewModel(library, relaunch, close, confirmDelete);
    }
}
