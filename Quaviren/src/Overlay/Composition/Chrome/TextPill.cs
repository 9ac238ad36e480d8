/*
 * Lays out and rasterizes one line of text inside a rounded, filled pill. The constructor splits
 * the text into runs by font, falling back per rune to a system font when Segoe UI has no glyph.
 * Width is the sum of the measured runs plus padding, and height comes from the primary font's
 * ascent and descent. `Render` paints the pill and then draws the runs left to right on one
 * baseline. Every font and typeface created is kept in an owned list and disposed with the pill.
 */
using System.Text;
using Quaviren.Composition.Rasterization;
using Quaviren.Geometry;
using SkiaSharp;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Overlay.Composition.Chrome;

internal sealed class TextPill : IDisposable
{
    private readonly TextPillStyle _style;
    private readonly float _baseline;
    private readonly List<(SKFont font, string text)> _runs = [];
    private readonly List<SKFont> _ownedFonts = [];
    private readonly List<SKTypeface> _ownedTypefaces = [];

    public TextPill(string text, TextPillStyle style)
    {
        _style = style;
        var primary = Font(Owned(SKTypeface.FromFamilyName("Segoe UI", FontStyle())));
        BuildRuns(text, primary);
        var metrics = primary.Metrics;
        // Skia reports ascent as a negative offset, so negating it gives the distance from the top
        // of the text box to the baseline.
        _baseline = -metrics.Ascent;
        // Runs measuring 100 and 20.5 with padding 28 give a width of ceiling(176.5), which is
        // 177.
        Width = (int)Math.Ceiling(_runs.Sum(run => run.font.MeasureText(run.text)) + 2 * style.PaddingX);
        Height = (int)Math.Ceiling(metrics.Descent - metrics.Ascent + 2 * style.PaddingY);
    }

    public int Width { get; }
    public int Height { get; }

    public PremultipliedBgraPixelBuffer Render()
    {
        return VectorRasterizer.Rasterize(new PixelSize(Width, Height), canvas =>
        {
            using var pill = SkiaPaint.Fill(_style.Pill);
            canvas.DrawRoundRect(new SKRoundRect(SKRect.Create(0, 0, Width, Height), (float)_style.CornerRadius), pill);
            using var text = SkiaPaint.Fill(_style.Text);
            var advance = (float)_style.PaddingX;
            foreach (var (font, run) in _runs)
            {
                canvas.DrawText(run, advance, (float)_style.PaddingY + _baseline, font, text);
                // Each run starts where the previous one's measured width ended.
                advance += font.MeasureText(run);
            }
        });
    }

    /// <summary>
    /// Splits the text so each run is one font; a rune the primary lacks is swapped for a system fallback
    /// up front rather than drawn as tofu. See <see cref="FallbackFontFor"/>.
    /// </summary>
    private void BuildRuns(string text, SKFont primary)
    {
        SKFont? current = null;
        var run = new StringBuilder();
        foreach (var rune in text.EnumerateRunes())
        {
            // A glyph id of 0 means the primary font lacks the rune. If no fallback is found
            // either, the primary is used anyway.
            var font = primary.GetGlyph(rune.Value) != 0 ? primary : FallbackFontFor(rune.Value) ?? primary;
            // A run is flushed only when the font object changes, so neighbouring runes in the
            // same font form one run.
            if (font != current && run.Length > 0)
            {
                _runs.Add((current!, run.ToString()));
                run.Clear();
            }
            current = font;
            run.Append(rune);
        }
        if (run.Length > 0) _runs.Add((current!, run.ToString()));
    }

    private SKFont? FallbackFontFor(int codepoint)
    {
        // The match can be null when no installed font covers the code point.
        var typeface = SKFontManager.Default.MatchCharacter("Segoe UI", FontStyle(), null, codepoint);
        if (typeface is null) return null;
        // Every matched typeface is owned and disposed later, even when an existing font for its
        // family is reused.
        Owned(typeface);
        // Reuse one SKFont per family rather than one per rune.
        return _ownedFonts.FirstOrDefault(it => it.Typeface.FamilyName == typeface.FamilyName) ?? Font(typeface);
    }

    private SKFontStyle FontStyle() => new(_style.Weight, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);

    private SKTypeface Owned(SKTypeface typeface)
    {
        _ownedTypefaces.Add(typeface);
        return typeface;
    }

    private SKFont Font(SKTypeface typeface)
    {
        var font = new SKFont(typeface, (float)_style.FontSize);
        _ownedFonts.Add(font);
        return font;
    }

    public void Dispose()
    {
        // Fonts are disposed before the typefaces they were built on.
        foreach (var font in _ownedFonts) font.Dispose();
        foreach (var typeface in _ownedTypefaces) typeface.Dispose();
    }
}
