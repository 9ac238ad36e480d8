using System.Text.Json;
using Avalonia.Input;
using Quaviren.Foundation;
using Quaviren.Geometry;
using Quaviren.Settings;
using Quaviren.Settings.Animations;

namespace Quaviren.Tests.Settings;

public class SettingsRulesTests
{
    [Fact]
    public void Ease_out_starts_at_three_times_the_average_speed_and_comes_to_rest_on_the_target()
    {
        var easing = EasingCurve.EaseOut;

        Assert.Equal((0.0, 1.0), (easing.ProgressAt(0), easing.ProgressAt(1)));
        Assert.Equal(0.875, easing.ProgressAt(0.5), 6);
        Assert.Equal(0.5, easing.TimeForProgress(0.875), 6);
        var (linear, quadratic, cubic) = easing.PolynomialFor(distance: 1920, seconds: 0.5);
        Assert.Equal(3 * 1920 / 0.5, linear, 6);
        Assert.Equal(1920, linear * 0.5 + quadratic * 0.25 + cubic * 0.125, 6);
        Assert.Equal(0, linear + 2 * quadratic * 0.5 + 3 * cubic * 0.25, 6);
    }

    [Fact]
    public void Equal_start_and_end_speeds_of_one_make_a_linear_curve()
    {
        var linear = new EasingCurve(1, 1);

        Assert.Equal(0.3, linear.ProgressAt(0.3), 9);
        Assert.Equal(0.3, linear.TimeForProgress(0.3), 9);
    }

    [Fact]
    public void A_chord_reads_in_fixed_modifier_order_compares_by_value_and_survives_the_settings_file()
    {
        var chord = new KeyChord(ctrl: true, win: true, alt: false, shift: true, key: Key.Left);

        Assert.Equal("Ctrl+Win+Shift+Left", chord.ToString());
        Assert.Equal("(unbound)", default(KeyChord).ToString());
        Assert.False(default(KeyChord).IsBound);
        Assert.Equal(new ModifierSet(Ctrl: true, Shift: true, Win: true), chord.Modifiers);
        Assert.NotEqual(KeyChord.CtrlWin(Key.Left), chord);
        Assert.Equal(new ModifierSet(Ctrl: true, Alt: true), KeyChord.CtrlAlt(Key.Up).Modifiers);
        Assert.Equal(chord, JsonSerializer.Deserialize<KeyChord>(JsonSerializer.Serialize(chord)));
    }

    [Fact]
    public void A_grid_holds_rows_times_columns_desktops()
    {
        Assert.Equal(6, new GridShape(Rows: 2, Cols: 3).DesktopCount);
        Assert.Equal(1, new GridShape(1, 1).DesktopCount);
    }
}
