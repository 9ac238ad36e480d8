using Quaviren.Foundation.Appearance;
using SkiaSharp;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.FoundationEX.AppearanceEX;

internal static class ColourEX
{
    public static SKColor ToSkiaColour(this Colour @this) =>
        new(@this.Red, @this.Green, @this.Blue, @this.Alpha);

    /// <summary>
    /// One pixel of this colour as a surface holds it: blue, green, red and alpha, each colour
    /// channel premultiplied by alpha.
    /// </summary>
    public static byte[] ToPremultipliedBgra(this Colour @this) =>
    [
        (byte)(@this.Blue * @this.Alpha / 255),
        (byte)(@this.Green * @this.Alpha / 255),
        (byte)(@this.Red * @this.Alpha / 255),
        @this.Alpha,
    ];

    /// <summary>
    /// A one-pixel buffer filled with this colour.
    /// </summary>
    public static PremultipliedBgraPixelBuffer ToSinglePixelBuffer(this Colour @this) =>
        new(@this.ToPremultipliedBgra(), 1, 1);
}
