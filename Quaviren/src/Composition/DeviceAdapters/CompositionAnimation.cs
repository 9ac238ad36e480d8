namespace Quaviren.Composition.DeviceAdapters;

using Quaviren.Settings.Animations;
using Vortice.DirectComposition;
using VorticeEX.DirectCompositionEX;

internal static class CompositionAnimation
{
    /// <summary>
    /// The polynomial comes from the easing for the distance and duration, and the curve holds at
    /// the end value from the end time on.
    /// </summary>
    public static IDCompositionAnimation CreateCurve(this CompositionDevice @this, double from, double to, AnimationStyle style)
    {
        var secondsLong = style.Duration.TotalSeconds;
        var distance = to - from;

        var (coefficient, first, second) = style.Easing.PolynomialFor(distance, secondsLong);

        var composition = @this.CreateAnimation();
        // Starts at time zero at the from value.
        composition.AddCubic(0, (float)from, (float)coefficient, (float)first, (float)second);
        composition.End(secondsLong, (float)to);
        return composition;
    }
}
