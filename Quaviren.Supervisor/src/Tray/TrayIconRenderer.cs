/*
 * Draws the 32-pixel tray icon onto a transparent Skia bitmap. The icon is either one dark square
 * per desktop in the grid's rows and columns, with the current desktop drawn larger in red on top,
 * or a red disc with a white exclamation mark for the error state. Both images go through the same
 * PNG encoding into an Avalonia WindowIcon.
 */
using Avalonia.Controls;
using Quaviren.Geometry;
using SkiaSharp;
using System.IO;

namespace Quaviren.Supervisor.Tray;

internal static class TrayIconRenderer
{
    private const int Size = 32;

    private static readonly SKColor InactiveFill = new SKColor(20, 38, 62, 255);
    private static readonly SKColor InactiveEdge = new SKColor(10, 20, 36, 255);
    private static readonly SKColor ActiveFill = new SKColor(235, 60, 55, 255);
    private static readonly SKColor ActiveEdge = new SKColor(140, 28, 24, 255);

    public static WindowIcon Render(GridShape grid, int activeIndex)
    {
        using var bitmap = new SKBitmap(new SKImageInfo(Size, Size, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);

            // The cells split the canvas evenly: a 3×3 grid gives cells about 10.67 px wide, and
            // 10 columns give 3.2 px.
            float cellW = (float)Size / grid.Cols;
            float cellH = (float)Size / grid.Rows;
            // Any cell under 4 px on either side halves the margin to 0.5 px, so a small cell
            // still shows some fill; 10 columns (3.2 px) take 0.5.
            float gap = cellW < 4f || cellH < 4f ? 0.5f : 1f;

            for (int row = 0; row < grid.Rows; row++)
            {
                for (int col = 0; col < grid.Cols; col++)
                {
                    // The index runs row by row: in 3 columns, row 1 and column 2 give index 5.
                    int index = row * grid.Cols + col;
                    // The active cell is skipped here and drawn last, so its enlarged square lies
                    // over its neighbours instead of under them.
                    if (index == activeIndex)
                    {
                        continue;
                    }

                    DrawDesktop(canvas, col * cellW + gap, row * cellH + gap, cellW - 2 * gap, cellH - 2 * gap, InactiveFill, InactiveEdge);
                }
            }

            // An activeIndex outside 0 to DesktopCount−1 gives no highlight, and every cell stays
            // dark.
            if (activeIndex >= 0 && activeIndex < grid.DesktopCount)
            {
                int row = activeIndex / grid.Cols;
                int col = activeIndex % grid.Cols;
                // The highlight grows outward by gap+1 on each side. In a 3×3 grid with gap 1, the
                // centre square runs from 9.67 to 22.33 instead of 11.67 to 20.33. It covers the
                // gaps and 1 px of each neighbour. On an outer cell it starts at −1, and the
                // canvas clips that part.
                float emphasis = gap + 1f;
                DrawDesktop(canvas, col * cellW + gap - emphasis, row * cellH + gap - emphasis, cellW - 2 * gap + 2 * emphasis, cellH - 2 * gap + 2 * emphasis, ActiveFill, ActiveEdge);
            }
        }

        return EncodeAsIcon(bitmap);
    }

    public static WindowIcon RenderError()
    {
        using var bitmap = new SKBitmap(new SKImageInfo(Size, Size, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);

            DrawExclamationDisc(canvas);
        }

        return EncodeAsIcon(bitmap);
    }

    private static WindowIcon EncodeAsIcon(SKBitmap bitmap)
    {
        using var image = SKImage.FromBitmap(bitmap);
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = encoded.AsStream();
        // The stream, the encoded data and the image are disposed when this method returns, and
        // only the WindowIcon built from them leaves it.
        return new WindowIcon(stream);
    }

    private static void DrawExclamationDisc(SKCanvas canvas)
    {
        using (var fill = new SKPaint())
        {
            fill.Color = ActiveFill;
            fill.IsAntialias = true;
            // A radius of 15 around (16,16) leaves a 1 px border in the 32 px canvas for the
            // stroke drawn next.
            canvas.DrawCircle(16f, 16f, 15f, fill);
        }

        using (var outline = new SKPaint())
        {
            outline.Color = ActiveEdge;
            outline.IsAntialias = true;
            outline.Style = SKPaintStyle.Stroke;
            outline.StrokeWidth = 1f;
            canvas.DrawCircle(16f, 16f, 15f, outline);
        }

        using var glyph = new SKPaint();
        glyph.Color = SKColors.White;
        glyph.IsAntialias = true;
        // The bar spans x 14–18 and y 7–19, centred on x 16. The dot spans y 21.5–26.5, which
        // leaves a clear gap under the bar.
        canvas.DrawRoundRect(14f, 7f, 4f, 12f, 2f, 2f, glyph);
        canvas.DrawCircle(16f, 24f, 2.5f, glyph);
    }

    /// <summary>
    /// The rectangle is filled first and then stroked at 1 px. The stroke is centred on the edge,
    /// so half of it lies outside the given bounds.
    /// </summary>
    private static void DrawDesktop(SKCanvas canvas, float left, float top, float width, float height, SKColor fill, SKColor edge)
    {
        using (var fillPaint = new SKPaint())
        {
            fillPaint.Color = fill;
            fillPaint.IsAntialias = true;
            using var edgePaint = new SKPaint();
            edgePaint.Color = edge;
            edgePaint.IsAntialias = true;
            edgePaint.Style = SKPaintStyle.Stroke;
            edgePaint.StrokeWidth = 1f;
            canvas.DrawRect(left, top, width, height, fillPaint);
            canvas.DrawRect(left, top, width, height, edgePaint);
        }
    }
}
