using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Quaviren.Settings.Profiles;

namespace Quaviren.Supervisor.SettingsEditor;

/// <summary>
/// The profiles page: rename the profile in use, switch to another, delete one, or copy the one in use. Renaming
/// or switching changes the profile Quaviren runs under, so both close the settings window and relaunch; copying
/// and deleting leave the current profile running. Deleting asks first.
/// </summary>
public sealed partial class ProfilesViewModel : ObservableObject
{
    private readonly ProfileLibrary _library;
    private readonly Action _relaunch;
    private readonly Action _close;
    private readonly Func<Profile, Task<bool>> _confirmDelete;

    public ProfilesViewModel(ProfileLibrary library, Action relaunch, Action close, Func<Profile, Task<bool>> confirmDelete)
    {
        _library = library;
        _relaunch = relaunch;
        _close = close;
        _confirmDelete = confirmDelete;
        Reload();
    }

    /// <summary>The name of the profile in use.</summary>
    [ObservableProperty]
    public partial string CurrentDisplayName { get; private set; }

    /// <summary>Every profile, ordered by name.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<Profile> Profiles { get; private set; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SwitchToCommand)), NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    public partial Profile? SelectedProfile { get; set; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RenameCommand))]
    public partial string RenameName { get; set; } = "";

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CopyCommand))]
    public partial string CopyName { get; set; } = "";

    /// <summary>Renames the profile in use, then relaunches under its new name.</summary>
    [RelayCommand(CanExecute = nameof(CanRename))]
    private void Rename()
    {
        _library.Rename(_library.ActiveProfile, RenameName.Trim());
        CloseAndRelaunch();
    }

    private bool CanRename() => !string.IsNullOrWhiteSpace(RenameName);

    /// <summary>Makes the selected profile the one in use, then relaunches under it.</summary>
    [RelayCommand(CanExecute = nameof(CanSwitchTo))]
    private void SwitchTo()
    {
        _library.SwitchTo(SelectedProfile!);
        CloseAndRelaunch();
    }

    private bool CanSwitchTo() => SelectedProfile is { } selected && !_library.IsActive(selected);

    /// <summary>Deletes the selected profile once the user confirms. The profile in use and the only profile
    /// cannot be deleted.</summary>
    [RelayCommand(CanExecute = nameof(CanDelete))]
    private async Task Delete()
    {
        var doomed = SelectedProfile!;
        if (!await _confirmDelete(doomed))
        {
            return;
        }
        _library.Delete(doomed);
        Reload();
    }

    private bool CanDelete() => SelectedProfile is { } selected && !_library.IsActive(selected) && Profiles.Count > 1;

    /// <summary>Creates a new profile as a copy of the one in use; the current profile stays in use.</summary>
    [RelayCommand(CanExecute = nameof(CanCopy))]
    private void Copy()
    {
        _library.CreateCopyOf(_library.ActiveProfile, CopyName.Trim());
        CopyName = "";
        Reload();
    }

    private bool CanCopy() => !string.IsNullOrWhiteSpace(CopyName);

    /// <summary>The settings window holds the old profile's settings, so it closes before the relaunch.</summary>
    private void CloseAndRelaunch()
    {
        _close();
        _relaunch();
    }

    [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(CurrentDisplayName), nameof(Profiles))]
    private void Reload()
    {
        CurrentDisplayName = _library.ActiveProfile.Name;
        Profiles = _library.Profiles;
        SelectedProfile = null;
    }
}
