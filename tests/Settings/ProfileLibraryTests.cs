using Quaviren.Settings;
using Quaviren.Settings.Profiles;

namespace Quaviren.Tests.Settings;

public class ProfileLibraryTests
{
    [Fact]
    public void Profiles_are_copied_renamed_switched_to_and_deleted_and_settings_follow_the_active_one()
    {
        using var userData = new UserDataFolder();
        var library = new ProfileLibrary();
        var original = library.ActiveProfile;
        var settings = SettingsStore.Load();
        settings.Rows = 3;
        SettingsStore.Save(settings);

        var copy = library.CreateCopyOf(original, "Work laptop");
        var renamed = library.Rename(copy, "Office");
        library.SwitchTo(renamed);

        Assert.Equal(["Default", "Office"], library.Profiles.Select(it => it.Name));
        Assert.Equal("Office", library.ActiveProfile.Name);
        Assert.Equal(3, SettingsStore.Load().Rows);

        var officeSettings = SettingsStore.Load();
        officeSettings.Rows = 5;
        SettingsStore.Save(officeSettings);
        library.SwitchTo(original);
        Assert.Equal(3, SettingsStore.Load().Rows);

        library.Delete(renamed);
        Assert.Equal(["Default"], library.Profiles.Select(it => it.Name));
    }

    [Fact]
    public void Neither_the_active_profile_nor_the_only_one_can_be_deleted()
    {
        using var userData = new UserDataFolder();
        var library = new ProfileLibrary();
        var only = library.ActiveProfile;

        Assert.Throws<InvalidOperationException>(() => library.Delete(only));
        var other = library.CreateCopyOf(only, "Other");
        library.SwitchTo(other);
        Assert.Throws<InvalidOperationException>(() => library.Delete(other));
    }

    [Fact]
    public void Names_that_sanitize_alike_get_their_own_folders_and_reserved_device_names_are_avoided()
    {
        using var userData = new UserDataFolder();
        var library = new ProfileLibrary();
        var work = library.CreateCopyOf(library.ActiveProfile, "Work");
        var alsoWork = library.CreateCopyOf(library.ActiveProfile, "work");
        var device = library.CreateCopyOf(library.ActiveProfile, "CON");

        Assert.Equal(["work", "work-2", "profile"], new[] { work, alsoWork, device }.Select(it => Path.GetFileName(it.Folder)));
        Assert.Equal("CON", device.Name);
    }
}
