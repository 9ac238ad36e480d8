using System.Linq;

using Compze.Contracts;
using Quaviren.Composition.Rasterization;
using SkiaSharp;

namespace Quaviren.Composition.Chrome;

/// <summary>
/// A rounded text label that sizes itself from the typeface before drawing.
/// The pill is rasterized at the size its text actually needs.
///
/// Text is shaped in independently fitted runs: any run the widget's Segoe UI
/// face cannot map is measured and drawn in a per-codepoint fallback
/// face selected by system font matching. All runs share one baseline.
/// </summary>
internal sealed class TextPill : IDisposable
{
    private readonly List<(SKFont Font, string Text)> _runs = [];
    private readonly List<SKFont> _ownedFonts = [];
    private readonly List<SKTypeface> _ownedTypefaces = [];
    private readonly TextPillStyle _style;
    private readonly float _baseline;

    public int Width { get; }
    public int Height { get; }

    public TextPill(string text, TextPillStyle style)
    {
        _style = style;

        var primary = Font(
            Owned(SKTypeface.FromFamilyName(
                "Segoe UI",
                FontStyle())));

        BuildRuns(text, primary);

        var metrics = primary.Metrics;
        // Ascent is negative in Skia, so this is the distance from the top of the line down to the
        // baseline. Only the primary face's metrics set it, so fallback glyphs taller than that
        // face can extend past the padding.
        _baseline = -metrics.Ascent;

        // Width is the sum of the run advances plus padding on both sides, rounded up. For
        // example, runs of 40.2 and 12.5 with PaddingX 8 give 69.
        Width = (int)double.Ceiling(_runs.Sum(run => run.Font.MeasureText(run.Text)) + (2 * style.PaddingX));
        Height = (int)double.Ceiling(metrics.Descent - metrics.Ascent + (2 * style.PaddingY));
    }

    public byte[] Render()
    {
        return VectorRasterizer.Rasterize(
            Width,
            Height,
            canvas =>
            {
                using var pillPaint = SkiaPaint.Fill(_style.Pill);
                var pill = new SKRoundRect(SKRect.Create(0, 0, Width, Height), (float)_style.CornerRadius);
                canvas.DrawRoundRect(pill, pillPaint);

                using var textPaint = SkiaPaint.Fill(_style.Text);
                var x = (float)_style.PaddingX;
                foreach (var (font, text) in _runs)
                {
                    canvas.DrawText(text, x, (float)_style.PaddingY + _baseline, font, textPaint);
                    // Advancing by the same measurement used for Width keeps the last run inside
                    // the pill.
                    x += font.MeasureText(text);
                }
            });
    }

    /// <summary>Splits the text into maximal runs that share one font face.</summary>
    private void BuildRuns(string text, SKFont primary)
    {
        var current = new System.Text.StringBuilder();
        SKFont? currentFont = null;

        foreach (var rune in text.EnumerateRunes())
        {
            // Glyph 0 means ".notdef": the face has no glyph for it.
            var glyph = primary.GetGlyph(rune.Value);
            // A rune missing from the primary face goes to a matched fallback; if no system face
            // carries it, it stays in the primary face and renders as that face's missing glyph.
            var font = glyph != 0 ? primary : (FallbackFontFor(rune.Value) ?? primary);

            // Runs split on font identity, so consecutive runes of one face form a single run.
            // Reusing fallback fonts per family is what lets mixed fallback characters merge.
            if (!ReferenceEquals(font, currentFont) && current.Length > 0)
            {
                _runs.Add((currentFont!, current.ToString()));
                current.Clear();
            }

            currentFont = font;
            current.Append(rune.ToString());
        }

        if (current.Length > 0)
            _runs.Add((currentFont!, current.ToString()));
    }

    /// <summary>A font face that actually carries <paramref name="codepoint"/>.</summary>
    private SKFont? FallbackFontFor(int codepoint)
    {
        var typeface = SKFontManager.Default.MatchCharacter("Segoe UI", FontStyle(), null, codepoint);
        if (typeface is null)
            return null;

        // Matched faces are only disposable after the font using them is.
        Owned(typeface);
        // One SKFont per family: a second lookup that matches an already used family reuses that
        // font, though its typeface is still kept for disposal.
        return _ownedFonts.FirstOrDefault(existing => existing.Typeface.FamilyName == typeface.FamilyName)
            ?? Font(typeface);
    }

    private SKFontStyle FontStyle() => new(_style.Weight, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);

    private SKTypeface Owned(SKTypeface typeface)
    {
        _ownedTypefaces.Add(typeface);
        return typeface;
    }

    private SKFont Font(SKTypeface typeface)
    {
        var font = new SKFont(typeface, (float)_style.FontSize, 1f, 0f);
        _ownedFonts.Add(font);
        return font;
    }

    public void Dispose()
    {
        foreach (var font in _ownedFonts)
            font.Dispose();

        // Fonts borrow their typefaces, so only release them afterwards.
        foreach (var typeface in _ownedTypefaces)
            typeface.Dispose();
    }
}
