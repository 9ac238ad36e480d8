/*
 * Renders the image shown in place of a wallpaper file that cannot be found: a dark panel over the
 * whole size with a heading and the missing path centred on it. Render passes a drawing callback
 * to VectorRasterizer that fills the panel first and then draws the notice on top. The heading's
 * font size follows the height and shrinks to fit the width. The path uses a smaller font and is
 * cut from the middle until it fits.
 */
using Quaviren.Foundation.Appearance;
using Quaviren.Composition.Rasterization;
using SkiaSharp;

namespace Quaviren.Composition.Wallpapers;

/// <summary>
/// The placeholder shown for a missing wallpaper file: a dark gray panel
/// carrying an explicit, centred notice naming the file — never a flat
/// black hole.
/// </summary>
internal static class MissingWallpaperPlaceholder
{
    public const string Heading = "Configured wallpaper not found";

    private static readonly Colour Panel = new(0x1C, 0x1C, 0x1E);
    private static readonly Colour HeadingInk = new(0xF0, 0xF0, 0xF2);
    private static readonly Colour PathInk = new(0xB0, 0xB0, 0xB6);

    /// <summary>Renders panel + notice over the given size and returns the
    /// rasterized pixels.</summary>
    public static byte[] Render(string missingPath, int width, int height) =>
        VectorRasterizer.Rasterize(width, height, canvas =>
        {
            FillPanel(canvas, width, height);
            DrawNotice(canvas, width, height, missingPath);
        });

    private static void FillPanel(SKCanvas canvas, int width, int height)
    {
        using var paint = SkiaPaint.Fill(Panel);
        canvas.DrawRect(SKRect.Create(0, 0, width, height), paint);
    }

    private static void DrawNotice(SKCanvas canvas, int width, int height, string missingPath)
    {
        // Width less a 6% margin on each side, so a 1000-pixel width leaves 880 for text.
        float available = width - 2f * (width * 0.06f);
        using var typeface = SKTypeface.FromFamilyName("Segoe UI");
        using var heading = new SKFont(typeface, HeadingSize(typeface, height, available));
        using var caption = new SKFont(typeface, heading.Size * 0.55f);

        float headingHeight = LineHeight(heading);
        float captionHeight = LineHeight(caption);
        float gap = caption.Size * 0.7f;
        // Centres the heading, gap and path lines together as one block in the height.
        float top = (height - (headingHeight + gap + captionHeight)) / 2;

        DrawCentred(canvas, Heading, HeadingInk, width, Baseline(heading, top), heading);
        DrawCentred(canvas, Shortened(missingPath, caption, available),
            PathInk, width, Baseline(caption, top + headingHeight + gap), caption);
    }

    private static float HeadingSize(SKTypeface typeface, int height, float available)
    {
        // At 9% of the height, clamped to 12..60: a height of 400 gives 36. If the heading then
        // measures 1000 against 880 available, the size scales to 36 × 0.88 = 31.68. A zero
        // advance keeps the size and avoids dividing by zero.
        float size = Math.Clamp(height * 0.09f, 12f, 60f);
        using var probe = new SKFont(typeface, size);
        float advance = probe.MeasureText(Heading);
        return advance <= available || advance <= 0 ? size : size * available / advance;
    }

    private static void DrawCentred(
        SKCanvas canvas, string text, Colour colour, int width, float baseline, SKFont font)
    {
        using var paint = SkiaPaint.Fill(colour);
        canvas.DrawText(text, (width - font.MeasureText(text)) / 2, baseline, font, paint);
    }

    private static float LineHeight(SKFont font) => font.Metrics.Descent - font.Metrics.Ascent;

    /// <summary>
    /// Skia's ascent is negative, so subtracting it moves the baseline down from the line's top.
    /// </summary>
    private static float Baseline(SKFont font, float top) => top - font.Metrics.Ascent;

    /// <summary>Shortens a long path from the middle, keeping its file name
    /// and its root — the two parts that tell you which file is configured.</summary>
    private static string Shortened(string path, SKFont font, float available)
    {
        if (available <= 0 || font.MeasureText(path) <= available)
            return path;
        // Drops one character per pass. The front half, rounded up, comes from the start and the
        // rest from the end, so keep 5 gives 3 leading and 2 trailing characters.
        for (int keep = path.Length - 1; keep > 0; keep--)
        {
            int head = (keep + 1) / 2;
            string candidate = path[..head] + " … " + path[^(keep - head)..];
            if (font.MeasureText(candidate) <= available)
                return candidate;
        }
        // When no shortened form fits, only the ellipsis is drawn.
        return " … ";
    }
}
