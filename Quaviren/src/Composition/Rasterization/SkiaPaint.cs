using Quaviren.Foundation.Appearance;
using Quaviren.FoundationEX.AppearanceEX;
using SkiaSharp;

namespace Quaviren.Composition.Rasterization;

/// <summary>Skia paints made from the app's colours.</summary>
internal static class SkiaPaint
{
    /// <summary>A filling paint of a colour.</summary>
    /// <param name="colour">The colour.</param>
    public static SKPaint Fill(Colour colour)
    {
        return Fill(colour.ToSkiaColour());
    }

    /// <summary>A filling paint of a colour.</summary>
    /// <param name="colour">The colour.</param>
    public static SKPaint Fill(SKColor colour)
    {
        // Antialiasing is on for every paint made here, strokes included.
        return new SKPaint { Color = colour, IsAntialias = true };
    }

    /// <summary>A stroking paint of a colour, at the given thickness.</summary>
    /// <param name="colour">The colour.</param>
    /// <param name="thickness">The stroke width: pixels.</param>
    public static SKPaint Stroke(Colour colour, double thickness)
    {
        SKPaint paint = Fill(colour);
        // Stroke keeps the fill's colour and antialiasing and only changes style and width.
        paint.Style = SKPaintStyle.Stroke;
        paint.StrokeWidth = (float)thickness;
        return paint;
    }
}
