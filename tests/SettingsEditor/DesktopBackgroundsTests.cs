using Avalonia.Controls;
using Avalonia.Media;
using FluentAvalonia.UI.Controls;
using Quaviren.Foundation;
using Quaviren.Foundation.Appearance;
using Quaviren.Settings;
using Quaviren.Settings.Desktops;
using Quaviren.Settings.Profiles;
using Quaviren.Supervisor.SettingsEditor;
using Quaviren.Tests.Supervisor;
using Quaviren.WindowsSubstrate.Abstractions.MachineBackgrounds;
using static Quaviren.Tests.SettingsEditor.EditorUi;

namespace Quaviren.Tests.SettingsEditor;

public sealed class DesktopBackgroundsTests
{
    private static readonly MachineBackground LiveBackground = new(BackgroundMode.Picture, WallpaperFit.Fill, new Colour(30, 60, 90));

    [Fact]
    public void The_grid_shape_names_wallpapers_and_background_mode_are_saved_to_desktop_grid_json_and_a_gone_wallpaper_shows_the_missing_wallpaper_notice()
    {
        using var user = new EditorUser();
        var dunes = user.Picture("dunes.png");
        var gone = user.Gone("gone.jpg");
        DesktopGridConfiguration.Load().Replace(null, [new ConfiguredDesktop("Mail", dunes), new ConfiguredDesktop("Code", gone)]);

        var window = HeadlessUi.Run(() =>
        {
            var editor = Open(SettingsStore.Load());
            var frames = Frames(editor);
            Assert.NotNull(Visible<Image>(frames[0]).Single().Source);
            Assert.Equal([MissingWallpaperNoticeHeading, gone, "Desktop 2"], Visible<TextBlock>(frames[1]).Select(it => it.Text));
            Assert.Empty(Visible<Image>(frames[2]).Where(it => it.Source is not null));
            Assert.True(frames[0].Classes.Contains("current"));

            var modes = Visible<ComboBox>(editor).First();
            modes.SelectedIndex = 2; // Windows Spotlight
            Settle();
            Assert.Contains("Windows Spotlight uses internal Windows functionality that we cannot access. Please configure via Windows", Texts(editor));
            Assert.Equal("Picture", ((BackgroundModeChoice)modes.SelectedItem!).Label);
            Press(editor, "OK"); // the explanation's
            return editor;
        });
        HeadlessUi.WaitUntil(() => !Visible<FAContentDialog>(window).Any(), "the explanation has closed");
        window = HeadlessUi.Run(() =>
        {
            var editor = window;
            var frames = Frames(editor);

            Type(Visible<TextBox>(editor).Last(), "Music");
            ((DesktopBackgroundPreview)frames[2].DataContext!).SetWallpaper(dunes); // as the picker hands it over
            Settle();
            Assert.NotNull(Visible<Image>(frames[2]).Single().Source);

            Visible<ComboBox>(editor).First().SelectedIndex = 1; // Solid colour
            Settle();
            Click(editor, Visible<Button>(editor).Where(it => it.DataContext is PaletteColourSwatch).ElementAt(3));
            Assert.All(frames, frame => Assert.Equal(Color.FromRgb(0, 120, 215), ((ISolidColorBrush)frame.Background!).Color));
            Assert.All(frames, frame => Assert.Empty(Visible<Image>(frame).Where(it => it.Source is not null)));

            editor.NavView.SelectedItem = editor.DesktopsNavItem;
            Settle();
            Type(Visible<TextBox>(editor)[0], "1");
            Type(Visible<TextBox>(editor)[1], "3");
            Press(editor, "OK");
            Assert.False(editor.IsVisible);
            return Open(SettingsStore.Load());
        });

        var saved = DesktopGridConfiguration.Load();
        Assert.Equal([new ConfiguredDesktop("Mail", dunes), new ConfiguredDesktop("Code", gone), new ConfiguredDesktop("Music", dunes)], saved.Desktops);
        Assert.Equal(new MachineBackground(BackgroundMode.SolidColour, WallpaperFit.Fill, new Colour(0, 120, 215)), saved.MachineBackground);
        Assert.Equal((1, 3), (SettingsStore.Load().Rows, SettingsStore.Load().Columns));
        HeadlessUi.Run(() =>
        {
            Assert.Equal("Solid colour", ((BackgroundModeChoice)Visible<ComboBox>(window).First().SelectedItem!).Label);
            Assert.Equal(["Mail", "Code", "Music"], Visible<TextBox>(window).Select(it => it.Text));
        });
    }

    private const string MissingWallpaperNoticeHeading = "Configured wallpaper not found";

    /// <summary>The editor opened on its wallpapers page, over three live desktops of which the first is current,
    /// and the saved desktop configuration.</summary>
    private static SettingsWindow Open(AppSettings settings)
    {
        var saved = DesktopGridConfiguration.Load();
        var seed = new DesktopBackgroundsSeed(saved.Desktops, saved.MachineBackground, LiveBackground,
            [new PreviewedDesktop(1, true), new PreviewedDesktop(2, false), new PreviewedDesktop(3, false)], settings.Columns);
        var window = new SettingsWindow(settings, new HotkeyInterceptionSuspension(), seed, SavedDesktopConfiguration.Persist,
            new ProfileLibrary(), () => SettingsStore.Save(settings), () => { });
        window.Show();
        window.SelectWallpapersSection();
        Settle();
        return window;
    }

    /// <summary>The desktops' thumbnails, in grid order.</summary>
    private static List<Border> Frames(Window window) => [.. Visible<Border>(window).Where(it => it.Classes.Contains("frame"))];
}
