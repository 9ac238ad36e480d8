/*
 * Reads image files through the Windows bitmap decoder and returns either their oriented pixel
 * size or a SkiaSharp bitmap at a requested size. Each public method opens the file and blocks on
 * the async decoder creation. Non-square sources are scaled by the decoder itself, while square
 * ones are decoded whole and resized with SkiaSharp. Returned bitmaps are premultiplied BGRA,
 * colour-managed to sRGB.
 */
using Compze.Contracts;
using Quaviren.Geometry;
using SkiaSharp;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Quaviren.WindowsImaging;

/// <summary>WIC-backed image reading.</summary>
internal static class WindowsImageCodecs
{
    public static PixelSize NativePixelSize(string path)
    {
        using FileStream file = File.OpenRead(path);
        BitmapDecoder decoder = BitmapDecoder.CreateAsync(file.AsRandomAccessStream()).GetAwaiter().GetResult();
        // Oriented sizes include the EXIF rotation, so a 4000x3000 photo stored rotated by a
        // quarter turn reports 3000x4000.
        return new((int)decoder.OrientedPixelWidth, (int)decoder.OrientedPixelHeight);
    }

    /// <summary>
    /// Only a missing file or folder returns true; every other exception type returns false.
    /// </summary>
    public static bool IsMissingSourceFile(Exception error) =>
        error is FileNotFoundException or DirectoryNotFoundException;

    public static SKBitmap DecodeAtSize(string path, PixelSize size)
    {
        using FileStream file = File.OpenRead(path);
        BitmapDecoder decoder = BitmapDecoder.CreateAsync(file.AsRandomAccessStream()).GetAwaiter().GetResult();
        if (decoder.PixelWidth == decoder.PixelHeight)
        {
            // Square sources don't show whether orientation swaps the axes, so decode
            // whole and let SkiaSharp resize.
            SKBitmap decoded = DecodeWhole(decoder, new BitmapTransform(), new((int)decoder.OrientedPixelWidth, (int)decoder.OrientedPixelHeight));
            return ResizedTo(decoded, size, path);
        }

        // The source is not square here, so oriented width equals raw height only when orientation
        // swaps the axes. For example, raw 3000x2000 turned sideways gives an oriented width of
        // 2000.
        bool sideways = decoder.OrientedPixelWidth == decoder.PixelHeight;
        // The scaled size applies before orientation, so a sideways request for 200x300 asks for
        // 300x200, which rotation turns back into 200x300. Math.Max stops a zero dimension being
        // requested.
        BitmapTransform transform = new()
        {
            ScaledWidth = (uint)Math.Max(1, sideways ? size.Height : size.Width),
            ScaledHeight = (uint)Math.Max(1, sideways ? size.Width : size.Height),
            InterpolationMode = BitmapInterpolationMode.Fant,
        };
        return DecodeWhole(decoder, transform, size);
    }

    private static SKBitmap DecodeWhole(BitmapDecoder decoder, BitmapTransform transform, PixelSize size)
    {
        PixelDataProvider provider = decoder
            .GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb)
            .GetAwaiter().GetResult();
        byte[] pixels = provider.DetachPixelData();

        SKImageInfo info = new(size.Width, size.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        SKBitmap bitmap = new(info);
        // A tightly packed BGRA buffer must match the bitmap's byte count exactly before the raw
        // copy.
        TAssertions.True(PipeAssert._assert(pixels.Length == bitmap.ByteCount, "pixels.Length == bitmap.ByteCount"));
        System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bitmap.GetPixels(), pixels.Length);
        return bitmap;
    }

    private static SKBitmap ResizedTo(SKBitmap decoded, PixelSize size, string path)
    {
        // An already matching bitmap is returned as is and is not disposed.
        if (decoded.Width == size.Width && decoded.Height == size.Height)
        {
            return decoded;
        }

        // The full-size decode is disposed after resizing, and the caller owns the new bitmap.
        using (decoded)
        {
            SKImageInfo info = new(size.Width, size.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            return decoded.Resize(info, new SKSamplingOptions(SKCubicResampler.Mitchell))
                ?? throw new InvalidOperationException($"Could not resize the image '{path}' to {size.Width}x{size.Height}.");
        }
    }
}
