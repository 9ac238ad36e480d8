using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Quaviren.Settings;
using Quaviren.Settings.Animations;

namespace Quaviren.Supervisor.SettingsEditor;

/// <summary>
/// The editable text of one <see cref="AnimationStyle"/>: its duration in milliseconds and the start and end
/// speeds of its easing. Shown by an <see cref="AnimationStyleEditor"/>; the owner loads a style into it and
/// reads the edited one back on OK.
/// </summary>
public sealed partial class AnimationStyleViewModel : ObservableObject
{
    [ObservableProperty]
    public partial string DurationText { get; set; } = "";

    [ObservableProperty]
    public partial string StartSpeedText { get; set; } = "";

    [ObservableProperty]
    public partial string EndSpeedText { get; set; } = "";

    /// <summary>Replaces the text with <paramref name="style"/>'s values, written in the invariant culture so
    /// that <see cref="TryRead"/> reads them back whatever the user's culture.</summary>
    public void Load(AnimationStyle style)
    {
        DurationText = Math.Round(style.Duration.TotalMilliseconds).ToString(CultureInfo.InvariantCulture);
        StartSpeedText = style.Easing.StartSpeed.ToString(CultureInfo.InvariantCulture);
        EndSpeedText = style.Easing.EndSpeed.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The style the text describes, when the duration is a whole number of milliseconds from
    /// <see cref="AppSettings.MinAnimationMilliseconds"/> to <see cref="AppSettings.MaxAnimationMilliseconds"/> and
    /// both speeds are numbers from <see cref="AppSettings.MinEasingSpeed"/> to <see cref="AppSettings.MaxEasingSpeed"/>;
    /// otherwise false, with <paramref name="style"/> left at its default. Empty text is refused like any
    /// other unreadable entry.
    /// </summary>
    public bool TryRead(out AnimationStyle style)
    {
        style = default;
        if (!int.TryParse(DurationText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var milliseconds)
            || milliseconds is < AppSettings.MinAnimationMilliseconds or > AppSettings.MaxAnimationMilliseconds
            || !TryReadSpeed(StartSpeedText, out var startSpeed)
            || !TryReadSpeed(EndSpeedText, out var endSpeed))
        {
            return false;
        }
        style = new AnimationStyle(TimeSpan.FromMilliseconds(milliseconds), new EasingCurve(startSpeed, endSpeed));
        return true;
    }

    /// <summary>NaN fails both comparisons, so it is refused.</summary>
    private static bool TryReadSpeed(string text, out double speed) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out speed)
        && speed >= AppSettings.MinEasingSpeed && speed <= AppSettings.MaxEasingSpeed;
}
