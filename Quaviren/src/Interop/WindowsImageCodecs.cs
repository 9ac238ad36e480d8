/*
 * Reads image sizes and decodes image files into premultiplied BGRA Skia bitmaps through the
 * Windows imaging decoder, blocking on its async calls. Square sources decode at their oriented
 * size and are then resized by Skia. Other sources are scaled by the decoder itself. Both paths
 * fill the bitmap in DecodeWhole.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Windows.Graphics.Imaging;
using SkiaSharp;
using Compze.Contracts;

namespace Quaviren.Interop;

internal static class WindowsImageCodecs
{
    public static (int Width, int Height) NativePixelSize(string path)
    {
        using var stream = File.OpenRead(path);
        var decoder = BitmapDecoder.CreateAsync(stream.AsRandomAccessStream()).AsTask().GetAwaiter().GetResult();
        // Oriented sizes are taken after EXIF rotation, so a raw 4000x3000 photo turned a quarter
        // turn reports 3000x4000.
        return ((int)decoder.OrientedPixelWidth, (int)decoder.OrientedPixelHeight);
    }

    public static bool IsMissingSourceFile(Exception error) =>
        error is FileNotFoundException or DirectoryNotFoundException;

    public static SKBitmap DecodeAtSize(string path, int width, int height)
    {
        using var stream = File.OpenRead(path);
        var decoder = BitmapDecoder.CreateAsync(stream.AsRandomAccessStream()).AsTask().GetAwaiter().GetResult();

        // For a square source the swap test below cannot detect rotation, so it decodes unscaled
        // and resizes afterwards.
        if (decoder.PixelWidth == decoder.PixelHeight)
            return ResizedTo(DecodeWhole(decoder, new BitmapTransform(), (int)decoder.OrientedPixelWidth, (int)decoder.OrientedPixelHeight),
                width, height, path);

        // The decoder scales before it orients, so a rotated source swaps the targets. Asking
        // 300x400 of a raw 4000x3000 image shown as 3000x4000 sets ScaledWidth 400 and
        // ScaledHeight 300.
        var swapped = (int)decoder.OrientedPixelWidth == (int)decoder.PixelHeight;
        var transform = new BitmapTransform
        {
            ScaledWidth = (uint)Math.Max(1, swapped ? height : width),
            ScaledHeight = (uint)Math.Max(1, swapped ? width : height),
            InterpolationMode = BitmapInterpolationMode.Fant,
        };
        return DecodeWhole(decoder, transform, width, height);
    }

    private static SKBitmap DecodeWhole(BitmapDecoder decoder, BitmapTransform transform, int width, int height)
    {
        var pixels = decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform,
            ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb).AsTask().GetAwaiter().GetResult()
            .DetachPixelData();

        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        // The raw copy below relies on the decoder's bytes filling the bitmap exactly.
        PipeAssert.True(pixels.Length == bitmap.ByteCount);
        Marshal.Copy(pixels, 0, bitmap.GetPixels(), pixels.Length);
        return bitmap;
    }

    private static SKBitmap ResizedTo(SKBitmap decoded, int width, int height, string path)
    {
        // A result already at the target size is returned as it is; otherwise the source is
        // disposed once it has been resized.
        if (decoded.Width == width && decoded.Height == height) return decoded;

        using (decoded)
        {
            return decoded.Resize(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul),
                       new SKSamplingOptions(SKCubicResampler.Mitchell))
                   ?? throw new InvalidOperationException($"Could not resize the image '{path}' to {width}x{height}.");
        }
    }
}
