using System;
using Quaviren.Geometry;
using SkiaSharp;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Composition.Rasterization;

/// <summary>Turns something drawn with Skia into pixels a surface can hold.</summary>
internal static class VectorRasterizer
{
    /// <summary>Draws on a transparent surface of the given size and returns its pixels, premultiplied BGRA.</summary>
    /// <param name="width">The surface's width: pixels.</param>
    /// <param name="height">The surface's height: pixels.</param>
    /// <param name="draw">The drawing.</param>
    public static byte[] Rasterize(int width, int height, Action<SKCanvas> draw)
    {
        using SKBitmap bitmap = new(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using SKCanvas canvas = new(bitmap);
        // Clearing first makes every pixel the drawing leaves untouched transparent.
        canvas.Clear(SKColors.Transparent);
        draw(canvas);
        return bitmap.Bytes;
    }

    /// <summary>Draws on a transparent surface of <paramref name="size"/> and returns its pixels as a surface buffer.</summary>
    /// <param name="size">The surface's size: pixels.</param>
    /// <param name="draw">The drawing.</param>
    public static PremultipliedBgraPixelBuffer Rasterize(PixelSize size, Action<SKCanvas> draw) =>
        new(Rasterize(size.Width, size.Height, draw), size.Width, size.Height);
}
