using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

namespace Quaviren.SwitchAnimation;

internal abstract partial class GlideInFlight
{
    /// <summary>
    /// The motion through <paramref name="waypoints"/>, cruising at the top speeds below and easing
    /// into the last one with the slide's own easing.
    /// </summary>
    private GlideMotion PlanMotionAlong(IReadOnlyList<ScreenOffset> waypoints) =>
        new(waypoints, TopSpeedX, TopSpeedY, _slideHorizontal.Easing, _slideVertical.Easing, _compositionDevice);

    /// <summary>
    /// The cruise speed across: <see cref="TopSpeedFactor"/> times the speed at which the configured
    /// horizontal slide crosses one screen, so a one-step glide, whose final leg eases over three
    /// times its cruise time, lasts exactly that slide's duration.
    /// </summary>
    private double TopSpeedX => TopSpeedFactor * _screenBounds.Width / Seconds(_slideHorizontal);

    /// <summary>The cruise speed up and down, the same way from the vertical slide.</summary>
    private double TopSpeedY => TopSpeedFactor * _screenBounds.Height / Seconds(_slideVertical);

    /// <summary>A slide of no length would make the speed infinite; it is taken as one millisecond.</summary>
    private static double Seconds(Quaviren.Settings.Animations.AnimationStyle slide) =>
        Math.Max(slide.Duration.TotalSeconds, 0.001);
}
