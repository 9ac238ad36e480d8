/*
 * Builds a composition animation that eases a value between two numbers over a style's duration.
 */
namespace Quaviren.Composition.DeviceAdapters;

using Quaviren.Settings.Animations;
using Vortice.DirectComposition;
using VorticeEX.DirectCompositionEX;

internal static class CompositionAnimation
{
    public static IDCompositionAnimation CreateCurve(this CompositionDevice @this, double from, double to, AnimationStyle style)
    {
        var secondsLong = style.Duration.TotalSeconds;
        var distance = to - from;

        var (linear, quadratic, cubic) = style.Easing.PolynomialFor(distance, secondsLong);

        var animation = @this.CreateAnimation();
        // A single cubic segment starts at time zero, and End then holds the value at `to` once
        // the duration is over.
        animation.AddCubic(0, (float)from, (float)linear, (float)quadratic, (float)cubic);
        animation.End(secondsLong, (float)to);
        return animation;
    }
}
