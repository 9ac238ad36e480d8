using System.Text.Json;
using Avalonia.Input;
using Quaviren.Foundation.Appearance;
using Quaviren.Settings;
using Quaviren.Settings.Animations;
using Quaviren.Settings.Desktops;
using Quaviren.Settings.Profiles;
using Quaviren.WindowsSubstrate.Abstractions.MachineBackgrounds;

namespace Quaviren.Tests.Settings;

/// <summary>
/// Settings and the desktop grid as the programs load and save them: in the active profile's folder
/// under the user-data folder.
/// </summary>
public class SettingsStoreTests
{
    [Fact]
    public void A_first_load_gives_the_defaults_in_a_new_default_profile_and_a_saved_change_loads_back()
    {
        using var userData = new UserDataFolder();

        var settings = SettingsStore.Load();
        Assert.Equal((4, 4), (settings.Rows, settings.Columns));
        Assert.Equal(KeyChord.CtrlWin(Key.Left), settings.SwitchLeft);
        Assert.Equal("Default", new ProfileLibrary().ActiveProfile.Name);

        settings.Rows = 2;
        settings.WrapAround = true;
        settings.SlideHorizontal = new AnimationStyle(TimeSpan.FromMilliseconds(700), new EasingCurve(2, 0.5));
        settings.ToggleGrid = new KeyChord(ctrl: true, win: false, alt: true, shift: false, key: Key.G);
        SettingsStore.Save(settings);

        var loaded = SettingsStore.Load();
        Assert.Equal(2, loaded.Rows);
        Assert.True(loaded.WrapAround);
        Assert.Equal(settings.SlideHorizontal, loaded.SlideHorizontal);
        Assert.Equal(settings.ToggleGrid, loaded.ToggleGrid);
        Assert.True(File.Exists(Path.Combine(new ProfileLibrary().ActiveProfile.Folder, "settings.json")));
    }

    [Fact]
    public void A_corrupt_settings_file_makes_the_load_fail_rather_than_pass_for_the_defaults()
    {
        using var userData = new UserDataFolder();
        File.WriteAllText(Path.Combine(new ProfileLibrary().ActiveProfile.Folder, "settings.json"), "{ \"Rows\": ");

        Assert.ThrowsAny<JsonException>(() => SettingsStore.Load());
    }

    [Fact]
    public void Loading_clamps_out_of_range_values_from_a_hand_edited_file()
    {
        using var userData = new UserDataFolder();
        File.WriteAllText(Path.Combine(new ProfileLibrary().ActiveProfile.Folder, "settings.json"),
            """{ "Rows": 0, "Columns": 9, "OverlayOpenZoom": { "Duration": 10000, "Easing": { "StartSpeed": -1, "EndSpeed": 7 } } }""");

        var loaded = SettingsStore.Load();

        Assert.Equal((1, AppSettings.MaxGridDimension), (loaded.Rows, loaded.Columns));
        Assert.Equal(new AnimationStyle(TimeSpan.FromMilliseconds(5000), new EasingCurve(0, 5)), loaded.OverlayOpenZoom);
    }

    [Fact]
    public void The_desktop_grid_saves_its_desktops_and_machine_background_and_loads_them_back()
    {
        using var userData = new UserDataFolder();
        var background = new MachineBackground(BackgroundMode.SolidColour, WallpaperFit.Fill, new Colour(10, 20, 30));
        ConfiguredDesktop[] desktops = [new("Mail", "/pictures/a.jpg"), new("Code", null)];

        DesktopGridConfiguration.Load().Replace(background, desktops);

        var loaded = DesktopGridConfiguration.Load();
        Assert.Equal(desktops, loaded.Desktops);
        Assert.Equal(background, loaded.MachineBackground);
        Assert.Equal(("Code", null, ""), (loaded.NameAt(1), loaded.WallpaperAt(1), loaded.NameAt(5)));
    }

    [Fact]
    public void A_desktop_grid_file_of_null_is_an_empty_grid_but_a_malformed_one_fails()
    {
        using var userData = new UserDataFolder();
        var file = Path.Combine(new ProfileLibrary().ActiveProfile.Folder, "desktop-grid.json");

        File.WriteAllText(file, "null");
        Assert.Empty(DesktopGridConfiguration.Load().Desktops);

        File.WriteAllText(file, "{ \"Desktops\": [ ");
        Assert.ThrowsAny<JsonException>(() => DesktopGridConfiguration.Load());
    }
}
