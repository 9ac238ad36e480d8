using Avalonia.Controls;
using Quaviren.Foundation;
using Quaviren.Settings;
using Quaviren.Settings.Profiles;
using Quaviren.Supervisor.SettingsEditor;
using Quaviren.Tests.Supervisor;
using Quaviren.WindowsSubstrate.Abstractions.MachineBackgrounds;
using static Quaviren.Tests.SettingsEditor.EditorUi;

namespace Quaviren.Tests.SettingsEditor;

public sealed class ProfilesTests
{
    [Fact]
    public void A_profile_is_copied_deleted_only_once_confirmed_and_renaming_or_switching_relaunches_under_the_new_profile()
    {
        using var user = new EditorUser();
        var library = new ProfileLibrary();
        var relaunches = 0;

        HeadlessUi.Run(() =>
        {
            var window = Open(library, () => relaunches++);
            Type(Box(window, "New profile name"), "Work");
            Press(window, "Create copy");
            Assert.Equal(["Default", "Work"], Listed(window));

            Select(window, "Work");
            Press(window, "Delete selected");
            Assert.Contains("Delete the profile 'Work'? Its settings will be removed permanently.", Texts(window));
            Press(window, "Cancel");
        });
        HeadlessUi.WaitUntil(() => !Texts(HeadlessUi.WindowTitled("Quaviren — Settings")).Any(it => it.StartsWith("Delete the profile")), "the question has closed");
        HeadlessUi.Run(() =>
        {
            var window = HeadlessUi.WindowTitled("Quaviren — Settings");
            Assert.Equal(["Default", "Work"], Listed(window));
            Press(window, "Delete selected");
            Press(window, "Delete");
        });
        HeadlessUi.WaitUntil(() => Listed(HeadlessUi.WindowTitled("Quaviren — Settings")).SequenceEqual(["Default"]), "Work is deleted");
        HeadlessUi.Run(() =>
        {
            var window = HeadlessUi.WindowTitled("Quaviren — Settings");
            Type(Box(window, "New profile name"), "Gaming");
            Press(window, "Create copy");
            Type(Box(window, "New name"), "Home");
            Press(window, "Rename");
            Assert.False(window.IsVisible);
        });
        Assert.Equal((1, "Home"), (relaunches, library.ActiveProfile.Name));
        Assert.Equal(["Gaming", "Home"], library.Profiles.Select(it => it.Name));

        HeadlessUi.Run(() =>
        {
            var window = Open(library, () => relaunches++);
            Assert.Contains("You are using: Home", Texts(window));
            Select(window, "Gaming");
            Press(window, "Switch to selected");
            Assert.False(window.IsVisible);
        });
        Assert.Equal((2, "Gaming"), (relaunches, library.ActiveProfile.Name));
    }

    /// <summary>The editor opened on its profiles page.</summary>
    private static SettingsWindow Open(ProfileLibrary library, Action relaunch)
    {
        var seed = new DesktopBackgroundsSeed([], null, new MachineBackground(BackgroundMode.Picture, WallpaperFit.Fill, default), [], 1);
        var window = new SettingsWindow(SettingsStore.Load(), new HotkeyInterceptionSuspension(), seed, SavedDesktopConfiguration.Persist, library, () => { }, relaunch);
        window.Show();
        window.NavView.SelectedItem = window.ProfilesNavItem;
        Settle();
        return window;
    }

    private static TextBox Box(Window window, string placeholder) => Visible<TextBox>(window).Single(it => it.PlaceholderText == placeholder);

    private static List<string> Listed(Window window) => [.. Items(window).Select(it => it.Profile.Name)];

    private static void Select(Window window, string profile) => Click(window, Items(window).Single(it => it.Profile.Name == profile).Item);

    /// <summary>The profiles' rows in the list.</summary>
    private static IEnumerable<(ListBoxItem Item, Profile Profile)> Items(Window window) =>
        Visible<ListBoxItem>(window).Where(it => it.DataContext is Profile).Select(it => (it, (Profile)it.DataContext!));
}
