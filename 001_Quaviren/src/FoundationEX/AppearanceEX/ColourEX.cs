using Quaviren.Foundation.Appearance;
using SkiaSharp;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.FoundationEX.AppearanceEX;

internal static class ColourEX
{
    public static SKColor ToSkiaColour(this Colour @this) =>
        new(@this.Red, @this.Green, @this.Blue, @this.Alpha);

    /// <summary>
    /// A one-pixel buffer filled with this colour.
    /// </summary>
    public static PremultipliedBgraPixelBuffer ToSinglePixelBuffer(this Colour @this) =>
        new(@this.ToPremultipliedBgra(), 1, 1);
}
