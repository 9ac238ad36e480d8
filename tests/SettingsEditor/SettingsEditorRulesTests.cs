using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Quaviren.Foundation.Appearance;
using Quaviren.Settings;
using Quaviren.Settings.Animations;
using Quaviren.Settings.Desktops;
using Quaviren.Settings.Profiles;
using Quaviren.Supervisor.SettingsEditor;
using Quaviren.Tests.Supervisor;
using Quaviren.WindowsSubstrate.Abstractions.MachineBackgrounds;
using static Quaviren.Tests.SettingsEditor.EditorUi;

namespace Quaviren.Tests.SettingsEditor;

/// <summary>The rules the settings editor's pages rest on.</summary>
public sealed class SettingsEditorRulesTests
{
    [Fact]
    public void An_animation_reads_back_only_with_a_whole_duration_from_50_to_5000_ms_and_easing_speeds_from_0_to_5()
    {
        var editor = new AnimationStyleViewModel();
        var style = new AnimationStyle(TimeSpan.FromMilliseconds(450), new EasingCurve(1.5, 0));
        editor.Load(style);
        Assert.Equal(("450", "1.5", "0"), (editor.DurationText, editor.StartSpeedText, editor.EndSpeedText));
        Assert.True(editor.TryRead(out var read));
        Assert.Equal(style, read);

        Assert.All(["50", "5000"], duration => Assert.True(Reads(duration, "0", "5")));
        Assert.All(["", " ", "soon", "49", "5001", "450.5"], duration => Assert.False(Reads(duration, "3", "0"), duration));
        Assert.All(["", "-0.1", "5.1", "NaN", "fast"], speed => Assert.False(Reads("450", speed, "0"), speed));
        Assert.False(Reads("450", "3", "9"));

        bool Reads(string duration, string startSpeed, string endSpeed)
        {
            editor.DurationText = duration;
            editor.StartSpeedText = startSpeed;
            editor.EndSpeedText = endSpeed;
            return editor.TryRead(out _);
        }
    }

    [Fact]
    public async Task OK_refuses_an_out_of_range_grid_a_negative_margin_and_a_shortcut_used_twice_and_applies_nothing_until_all_are_right()
    {
        using var user = new EditorUser();
        var settings = new AppSettings();
        var warnings = new List<string>();
        var (committed, applied, closed) = (0, 0, 0);
        var editor = new SettingsViewModel(settings, () => committed++, () => applied++, warning =>
        {
            warnings.Add(warning);
            return Task.CompletedTask;
        }, () => Task.FromResult(true), () => closed++);

        editor.RowsText = "7";
        editor.DesktopMarginText = "-1";
        editor.MoveLeft = editor.ToggleGrid;
        await editor.OkCommand.ExecuteAsync(null);
        editor.RowsText = "2";
        await editor.OkCommand.ExecuteAsync(null);
        editor.DesktopMarginText = "8";
        await editor.OkCommand.ExecuteAsync(null);
        Assert.Equal(["Rows and Columns must each be a whole number from 1 to 6.", "Desktop margin and corner radius must be zero or positive numbers.", "Each shortcut must be unique."], warnings);
        Assert.Equal((0, 0, 0, 4, 12d), (committed, applied, closed, settings.Rows, settings.DesktopMargin));

        editor.MoveLeft = default; // unbound chords never clash
        editor.MoveRight = default;
        await editor.OkCommand.ExecuteAsync(null);
        Assert.Equal((1, 1, 1, 2, 8d, false), (committed, applied, closed, settings.Rows, settings.DesktopMargin, settings.MoveLeft.IsBound));

        // Turning the override off puts the switch keys on Ctrl+Alt, where they can be edited; Reset only refills
        // the page, and the settings change on the next OK.
        editor.OverrideSwitchShortcuts = false;
        Assert.Equal((KeyChord.CtrlAlt(Key.Left), true), (editor.SwitchLeft, editor.CanEditSwitchLeftRight));
        await editor.ResetCommand.ExecuteAsync(null);
        Assert.Equal(("4", 2), (editor.RowsText, settings.Rows));
    }

    [Fact]
    public void A_chord_box_takes_a_key_pressed_with_modifiers_unbinds_on_Backspace_and_leaves_plain_keys_and_lone_modifiers_alone()
    {
        var shown = HeadlessUi.Run(() =>
        {
            var box = new ChordCaptureBox { Chord = KeyChord.CtrlWin(Key.Left) };
            var window = new Window { Content = box };
            window.Show();
            box.Focus();
            var shown = new List<string?> { box.Text };
            foreach (var (key, modifiers) in new[]
                     {
                         (Key.LeftShift, RawInputModifiers.Shift), (Key.A, RawInputModifiers.None), (Key.Tab, RawInputModifiers.None),
                         (Key.F5, RawInputModifiers.Control | RawInputModifiers.Meta | RawInputModifiers.Shift), (Key.Back, RawInputModifiers.None),
                     })
            {
                window.KeyPress(key, modifiers, PhysicalKey.None, null);
                Settle();
                shown.Add(box.Text);
            }
            window.Close();
            return shown;
        });

        Assert.Equal(["Ctrl+Win+Left", "Ctrl+Win+Left", "Ctrl+Win+Left", "Ctrl+Win+Left", "Ctrl+Win+Shift+F5", "(unbound)"], shown);
    }

    [Fact]
    public void A_background_mode_Quaviren_cannot_impose_is_explained_and_not_taken_and_a_colour_swatch_switches_to_solid_colour()
    {
        using var user = new EditorUser();
        var picture = user.Picture("beach.png");
        var warnings = new List<string>();
        HeadlessUi.Run(() =>
        {
            // A live slideshow with nothing configured: it is shown, but not recorded as the background to impose.
            var live = new MachineBackground(BackgroundMode.Slideshow, WallpaperFit.Fit, new Colour(1, 2, 3));
            var seed = new DesktopBackgroundsSeed([new ConfiguredDesktop(" Mail ", user.Gone("gone.png"))], null, live,
                [new PreviewedDesktop(1, true), new PreviewedDesktop(2, false)], 2);
            var backgrounds = new DesktopBackgroundsViewModel(seed, warning =>
            {
                warnings.Add(warning);
                return Task.CompletedTask;
            });
            Assert.Null(backgrounds.WorkingMachineBackground());
            Assert.Equal([new ConfiguredDesktop("Mail", user.Gone("gone.png")), new ConfiguredDesktop("", null)], backgrounds.WorkingConfiguration());
            Assert.False(backgrounds.Previews[0].ShowsNotice); // no picture shows under a slideshow

            backgrounds.SelectedMode = backgrounds.ModeChoices.Single(it => it.Mode == BackgroundMode.Picture);
            Assert.True(backgrounds.Previews[0].ShowsNotice);
            backgrounds.SelectedMode = backgrounds.ModeChoices.Single(it => it.Mode == BackgroundMode.Spotlight);
            Settle();
            Assert.Equal(BackgroundMode.Picture, backgrounds.SelectedMode.Mode);
            Assert.Equal(new MachineBackground(BackgroundMode.Picture, WallpaperFit.Fit, new Colour(1, 2, 3)), backgrounds.WorkingMachineBackground());

            backgrounds.Previews[1].SetWallpaper(picture);
            Assert.NotNull(backgrounds.Previews[1].Thumbnail);
            backgrounds.PaletteSwatches[0].PickCommand.Execute(null);
            Assert.Equal((BackgroundMode.SolidColour, true), (backgrounds.SelectedMode.Mode, backgrounds.IsSolidColourMode));
            Assert.Equal(new MachineBackground(BackgroundMode.SolidColour, WallpaperFit.Fit, new Colour(0, 0, 0)), backgrounds.WorkingMachineBackground());
            Assert.All(backgrounds.Previews, preview => Assert.Equal((false, null), (preview.ShowsNotice, preview.Thumbnail)));
        });
        Assert.Equal(["Windows Spotlight uses internal Windows functionality that we cannot access. Please configure via Windows"], warnings);
    }

    [Fact]
    public async Task The_profile_in_use_cannot_be_deleted_or_switched_to_a_deletion_waits_for_confirmation_and_blank_names_are_not_taken()
    {
        using var user = new EditorUser();
        var library = new ProfileLibrary();
        var confirmations = 0;
        var profiles = new ProfilesViewModel(library, () => { }, () => { }, _ => Task.FromResult(++confirmations > 1));
        profiles.SelectedProfile = library.ActiveProfile;
        Assert.False(profiles.DeleteCommand.CanExecute(null));
        Assert.False(profiles.SwitchToCommand.CanExecute(null));
        profiles.CopyName = profiles.RenameName = "  ";
        Assert.False(profiles.CopyCommand.CanExecute(null));
        Assert.False(profiles.RenameCommand.CanExecute(null));

        profiles.CopyName = " Work ";
        profiles.CopyCommand.Execute(null);
        Assert.Equal("Default", profiles.CurrentDisplayName);
        Assert.Equal(["Default", "Work"], profiles.Profiles.Select(it => it.Name));
        profiles.SelectedProfile = profiles.Profiles.Single(it => it.Name == "Work");
        Assert.True(profiles.SwitchToCommand.CanExecute(null));
        await profiles.DeleteCommand.ExecuteAsync(null); // declined
        Assert.Equal(2, library.Profiles.Count);
        await profiles.DeleteCommand.ExecuteAsync(null);
        Assert.Equal(["Default"], library.Profiles.Select(it => it.Name));
        Assert.Null(profiles.SelectedProfile);
    }
}
