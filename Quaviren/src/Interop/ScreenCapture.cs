/*
 * Copies a rectangle of the virtual screen into a 32-bit BGRA byte buffer, and can encode that
 * capture as a PNG file. PremultipliedBgra blits the screen into a memory bitmap and reads its
 * bits back as a top-down pixel array. CaptureToPng copies those bytes into an SKBitmap with the
 * same layout and encodes it.
 */
using Quaviren.Foundation.Infrastructure;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using SkiaSharp;
using Vanara.PInvoke;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Interop;

[AntiCorruptionLayer]
internal static class ScreenCapture
{
    public static PremultipliedBgraPixelBuffer PremultipliedBgra(ScreenRect region)
    {
        var width = (int)region.Width;
        var height = (int)region.Height;
        using var screen = User32.GetDC(HWND.NULL);
        using var memoryDc = Gdi32.CreateCompatibleDC(screen);
        using var bitmap = Gdi32.CreateCompatibleBitmap(screen, width, height);
        var previous = Gdi32.SelectObject(memoryDc, bitmap);

        try
        {
            // CAPTUREBLT asks GDI to include layered windows in the copy, not just ordinary window
            // content.
            Gdi32.BitBlt(memoryDc, 0, 0, width, height, screen, (int)region.Left, (int)region.Top,
                Gdi32.RasterOperationMode.CAPTUREBLT | Gdi32.RasterOperationMode.SRCCOPY);

            var header = new Gdi32.BITMAPINFO
            {
                bmiHeader = new Gdi32.BITMAPINFOHEADER
                {
                    biSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<Gdi32.BITMAPINFOHEADER>(),
                    biWidth = width,
                    biHeight = -height,
                    biPlanes = 1,
                    biBitCount = 32,
                },
            };
            // Each pixel takes 4 bytes, so rows need no padding; a 100 by 50 region needs 20000
            // bytes.
            var pixels = new byte[width * height * 4];
            Gdi32.GetDIBits(memoryDc, bitmap, 0, (uint)height, pixels, ref header, Gdi32.DIBColorMode.DIB_RGB_COLORS);

            // GDI leaves the alpha bytes unset; forcing each to 255 makes every pixel opaque, and
            // opaque BGR values are already valid premultiplied values.
            for (var alpha = 3; alpha < pixels.Length; alpha += 4)
            {
                pixels[alpha] = 255;
            }

            return new PremultipliedBgraPixelBuffer(pixels, width, height);
        }
        finally
        {
            // The memory DC's original object is selected back before the using declarations
            // delete the bitmap and the DCs.
            Gdi32.SelectObject(memoryDc, previous);
        }
    }

    /// <summary>
    /// Captures the region and writes it to <paramref name="path"/> as a PNG, replacing any file
    /// there.
    /// </summary>
    public static void CaptureToPng(ScreenRect region, string path)
    {
        var pixels = PremultipliedBgra(region);
        using var bitmap = new SKBitmap(new SKImageInfo(pixels.Width, pixels.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        System.Runtime.InteropServices.Marshal.Copy(pixels.Bytes, 0, bitmap.GetPixels(), pixels.Bytes.Length);
        using var image = SKImage.FromBitmap(bitmap);
        using var png = image.Encode(SKEncodedImageFormat.Png, 100);
        using var file = File.Create(path);
        png.SaveTo(file);
    }
}
