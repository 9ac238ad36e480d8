using System;
using Quaviren.Desktops.Backgrounds.Wallpapers;
using Quaviren.Foundation.Appearance;
using Quaviren.Geometry;
using Quaviren.WindowsImaging;
using Quaviren.WindowsSubstrate.Abstractions.MachineBackgrounds;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using SkiaSharp;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Composition.Wallpapers;

/// <summary>Turns a wallpaper image into pixels for a surface, choosing what is drawn where by its
/// <see cref="WallpaperFit"/>. The decode returns premultiplied BGRA.</summary>
internal static class WallpaperImageDecoder
{
    /// <summary>
    /// How the image will be placed — the surface to draw it onto and which part of the picture
    /// lands where — for the given monitor. Choosing the fit: <see cref="WallpaperFit.Fit"/> letterboxes the
    /// whole image; <see cref="WallpaperFit.Fill"/> crops it to cover; <see cref="WallpaperFit.Stretch"/> scales it to the
    /// size exactly; <see cref="WallpaperFit.Center"/> draws it as-is; <see cref="WallpaperFit.Tile"/> repeats it; and
    /// <see cref="WallpaperFit.Span"/> covers the whole desktop, each monitor drawing its own piece of it.
    /// </summary>
    public static WallpaperPlan PlanFor(WallpaperImage image, int width, int height, ScreenRect monitor, ScreenRect virtualScreen, Colour background)
    {
        // The surface's pixels per device pixel across; with a 3840-wide monitor and a 1920-wide
        // surface this is 0.5.
        double scaleX = width / monitor.Width;
        double scaleY = height / monitor.Height;

        try
        {
            switch (image.Fit)
            {
                case WallpaperFit.Fit:
                {
                    // The whole image, scaled until it fits inside the surface and letterboxed there.
                    (int naturalWidth, int naturalHeight) = NativePixelSize(image.Path);
                    // The smaller ratio wins so neither side overflows: a 4000x1000 image into
                    // 1920x1080 scales by 0.48, giving 1920x480 content.
                    double scale = Math.Min((double)width / naturalWidth, (double)height / naturalHeight);
                    return new WallpaperPlan(image.Path, image.Fit, width, height,
                        AtLeastOnePixel(naturalWidth * scale), AtLeastOnePixel(naturalHeight * scale), 0, 0, background);
                }
                // Tile and Center keep the image's natural size in device pixels, only converted
                // to the surface's scale.
                case WallpaperFit.Tile:
                case WallpaperFit.Center:
                {
                    (int naturalWidth, int naturalHeight) = NativePixelSize(image.Path);
                    return new WallpaperPlan(image.Path, image.Fit, width, height,
                        AtLeastOnePixel(naturalWidth * scaleX), AtLeastOnePixel(naturalHeight * scaleY), 0, 0, background);
                }
                // Span treats the whole virtual screen as one picture and plans the cover size for
                // all of it.
                case WallpaperFit.Span:
                {
                    // The picture covers the whole desktop; this monitor shows the slice that lies over it.
                    int pixelWidth = Math.Max(width, AtLeastOnePixel(virtualScreen.Width * scaleX));
                    int pixelHeight = Math.Max(height, AtLeastOnePixel(virtualScreen.Height * scaleY));
                    // The monitor's offset from the virtual screen's top-left, in surface pixels;
                    // a monitor at x 1920 on a half-scale surface starts its slice at 960.
                    int sliceX = (int)Math.Round((monitor.Left - virtualScreen.Left) * scaleX);
                    int sliceY = (int)Math.Round((monitor.Top - virtualScreen.Top) * scaleY);
                    return new WallpaperPlan(image.Path, image.Fit, width, height, pixelWidth, pixelHeight, sliceX, sliceY, background);
                }
                // Fill, Stretch and any other fit are drawn at exactly the surface's size.
                default:
                    return new WallpaperPlan(image.Path, image.Fit, width, height, width, height, 0, 0, background);
            }
        }
        catch (Exception exceptionDecodingFiles) when (WindowsImageCodecs.IsMissingSourceFile(exceptionDecodingFiles))
        {
            // The picture was removed from disk: plan it at the surface's own size.
            return new WallpaperPlan(image.Path, image.Fit, width, height, width, height, 0, 0, background);
        }
    }

    /// <summary>Decodes the picture and lays it out as the plan decided.</summary>
    public static byte[] Render(WallpaperPlan plan)
    {
        try
        {
            // Each fit decodes at a size PlanFor chose; the plan's sizes must match what the fit
            // expects here.
            return plan.Fit switch
            {
                WallpaperFit.Fill => CoverCroppedBgra(plan.Path, plan.Width, plan.Height),
                WallpaperFit.Stretch => DecodeToSize(plan.Path, plan.Width, plan.Height),
                WallpaperFit.Fit => CentredInto(
                    DecodeToSize(plan.Path, plan.ContentWidth, plan.ContentHeight),
                    plan.ContentWidth, plan.ContentHeight, plan.Width, plan.Height),
                WallpaperFit.Center => CentredInto(
                    DecodeToSize(plan.Path, plan.ContentWidth, plan.ContentHeight),
                    plan.ContentWidth, plan.ContentHeight, plan.Width, plan.Height),
                WallpaperFit.Tile => TiledInto(
                    DecodeToSize(plan.Path, plan.ContentWidth, plan.ContentHeight),
                    plan.ContentWidth, plan.ContentHeight, plan.Width, plan.Height),
                WallpaperFit.Span => SlicedFrom(
                    CoverCroppedBgra(plan.Path, plan.ContentWidth, plan.ContentHeight),
                    plan.ContentWidth, plan.ContentHeight, plan.SliceX, plan.SliceY, plan.Width, plan.Height),
                _ => CoverCroppedBgra(plan.Path, plan.Width, plan.Height),
            };
        }
        catch (Exception exceptionDecodingFiles) when (WindowsImageCodecs.IsMissingSourceFile(exceptionDecodingFiles))
        {
            // A file deleted between planning and rendering still yields a surface of the planned
            // size.
            return MissingWallpaperPlaceholder.Render(plan.Path, plan.Width, plan.Height);
        }
    }

    /// <summary>The image's natural size, without decoding it.</summary>
    /// <param name="path">The image file.</param>
    /// <returns>Width and height in pixels.</returns>
    private static (int Width, int Height) NativePixelSize(string path)
    {
        using SKCodec codec = SKCodec.Create(path);
        // Skia cannot open every format; the Windows codecs read the size of the rest.
        if (codec is not null) return (codec.Info.Width, codec.Info.Height);
        PixelSize native = WindowsImageCodecs.NativePixelSize(path);
        return (native.Width, native.Height);
    }

    /// <summary>
    /// Scales the picture up until it covers the surface, then crops the overhang, so every pixel
    /// of the surface comes from the image.
    /// </summary>
    private static byte[] CoverCroppedBgra(string path, int targetWidth, int targetHeight)
    {
        (int naturalWidth, int naturalHeight) = NativePixelSize(path);
        // The larger ratio makes the image cover both sides; the other side overhangs.
        double scaleToCover = Math.Max(
            (double)targetWidth / naturalWidth,
            (double)targetHeight / naturalHeight);

        // Rounding could leave the decode one pixel short of the target, so it is clamped up to
        // it.
        int decodeWidth = Math.Max(targetWidth, (int)Math.Round(naturalWidth * scaleToCover));
        int decodeHeight = Math.Max(targetHeight, (int)Math.Round(naturalHeight * scaleToCover));

        using SKBitmap decoded = DecodeAtSize(path, decodeWidth, decodeHeight);
        // The horizontal overhang is split evenly; e.g. 2000 decoded into 1920 crops 40 from the
        // left.
        int cropLeft = (decodeWidth - targetWidth) / 2;
        // The vertical crop takes a third of the overhang from the top, keeping more of the upper
        // part than an even split would.
        int cropTop = (decodeHeight - targetHeight) / 3;

        using SKBitmap target = new(new SKImageInfo(targetWidth, targetHeight, SKColorType.Bgra8888, SKAlphaType.Premul));
        using SKCanvas canvas = new(target);
        canvas.DrawBitmap(decoded,
            SKRect.Create(cropLeft, cropTop, targetWidth, targetHeight),
            SKRect.Create(0, 0, targetWidth, targetHeight));
        return target.Bytes;
    }

    private static byte[] DecodeToSize(string path, int width, int height)
    {
        using SKBitmap decoded = DecodeAtSize(path, width, height);
        return decoded.Bytes;
    }

    private static SKBitmap DecodeAtSize(string path, int width, int height)
    {
        return WindowsImageCodecs.DecodeAtSize(path, new PixelSize(width, height));
    }

    /// <summary>The content centred in a transparent surface; anything that does not fit falls outside it.</summary>
    private static byte[] CentredInto(byte[] content, int contentWidth, int contentHeight, int width, int height)
    {
        // Four bytes per BGRA pixel; zeroed bytes are transparent in premultiplied form.
        byte[] target = new byte[width * height * PremultipliedBgraPixelBuffer.BytesPerPixel];
        BlitClipped(target, width, height, content, contentWidth, contentHeight,
            destinationX: (width - contentWidth) / 2, destinationY: (height - contentHeight) / 2);
        return target;
    }

    /// <summary>The content repeated edge to edge, the last row and column cut at the surface.</summary>
    private static byte[] TiledInto(byte[] tile, int tileWidth, int tileHeight, int width, int height)
    {
        byte[] target = new byte[width * height * PremultipliedBgraPixelBuffer.BytesPerPixel];
        // Offsets step by whole tiles from the top-left; BlitClipped cuts the partial last ones.
        for (int y = 0; y < height; y += tileHeight)
        {
            for (int x = 0; x < width; x += tileWidth)
            {
                BlitClipped(target, width, height, tile, tileWidth, tileHeight, x, y);
            }
        }
        return target;
    }

    /// <summary>
    /// The part of the cover-sized picture that starts at the slice, so monitors spanning the
    /// desktop show the image side by side instead of one copy each.
    /// </summary>
    private static byte[] SlicedFrom(byte[] cover, int coverWidth, int coverHeight, int sliceX, int sliceY,
        int width, int height)
    {
        byte[] target = new byte[width * height * PremultipliedBgraPixelBuffer.BytesPerPixel];

        // The source starts as far before the target as the slice reaches: the visible range is
        // then [max(0, -sliceX), min(width, coverWidth - sliceX)] for that axis.
        BlitClipped(target, width, height, cover, coverWidth, coverHeight, destinationX: -sliceX, destinationY: -sliceY);
        return target;
    }

    /// <summary>
    /// Copies the part of the source that falls inside the destination, leaving clipped-off
    /// edges untouched. Row by row, so the row's columns cut both ways: source [0, count) lands
    /// at destination [start, start + count), each clamped to the surface.
    /// </summary>
    /// <param name="destination">Pixels the source is drawn onto.</param>
    /// <param name="destinationWidth">The destination's width, in pixels.</param>
    /// <param name="destinationHeight">The destination's height, in pixels.</param>
    /// <param name="source">The pixels copied from.</param>
    /// <param name="sourceWidth">The source's width, in pixels.</param>
    /// <param name="sourceHeight">The source's height, in pixels.</param>
    /// <param name="destinationX">Where the source's left edge is drawn (negative off the surface's left).</param>
    /// <param name="destinationY">Where the source's top edge is drawn (negative off the surface's top).</param>
    private static void BlitClipped(byte[] destination, int destinationWidth, int destinationHeight,
        byte[] source, int sourceWidth, int sourceHeight, int destinationX, int destinationY)
    {
        int left = Math.Max(0, destinationX);
        int top = Math.Max(0, destinationY);
        // The right and bottom edges clamp to the surface; if the source lies wholly outside, no
        // rows or columns remain.
        int right = Math.Min(destinationWidth, destinationX + sourceWidth);
        int bottom = Math.Min(destinationHeight, destinationY + sourceHeight);

        for (int y = top; y < bottom; y++)
        {
            // Byte offset of the first visible source pixel in this row: the clip from the left
            // skips left - destinationX columns.
            int sourceRow = ((y - destinationY) * sourceWidth + (left - destinationX)) * PremultipliedBgraPixelBuffer.BytesPerPixel;
            int destinationRow = (y * destinationWidth + left) * PremultipliedBgraPixelBuffer.BytesPerPixel;
            // Source and destination rows are contiguous, so one copy per row moves the visible
            // span.
            Buffer.BlockCopy(source, sourceRow, destination, destinationRow, (right - left) * PremultipliedBgraPixelBuffer.BytesPerPixel);
        }
    }

    /// <summary>What is left of <paramref name="pixels"/> once fractional positions are rounded — always at least one.</summary>
    private static int AtLeastOnePixel(double pixels)
    {
        // Tiny scales must not round a size to zero, which would give an empty surface or an
        // endless tile loop.
        return Math.Max(1, (int)Math.Round(pixels));
    }
}
