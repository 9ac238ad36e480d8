using Quaviren.Appearance;
using SkiaSharp;
using Vortice.DirectComposition;
using Quaviren.Geometry.OverlaySpace;
using System.Numerics;
using static Vanara.PInvoke.User32;
using static SkiaSharp.SKFontStyleWeight;

namespace Quaviren.Composition.Chrome;

internal sealed class SearchHud : IDisposable
{
    private static readonly Colour PillColour = new(0, 0, 0, 208);
    private static readonly Colour TextColour = new(0xFF, 0xFF, 0xFF, 0xFF);

    // Centred over the area being searched, sized to its own text rather than a fixed bar.
    private const double FontSize = 40;

    private const double PaddingX     = 28;
    private const double PaddingY     = 16;
    private const double CornerRadius = 14;

    private static readonly TextPillStyle Style = new(FontSize, SemiBold, PaddingX, PaddingY, CornerRadius, PillColour, TextColour);
    private readonly CompositionContentFactory _contentFactory;
    private readonly IDCompositionVisual _visual;
    private string? _shownKey;

    public IDCompositionVisual Visual => _visual;

    public SearchHud(CompositionContentFactory contentFactory)
    {
        _contentFactory = contentFactory;
        _visual         = App.CompositionDevice.CreateVisual();
        Hide();
    }

    public void Show(string query, OverlayRect area)
    {
        // The prefix is part of the rendered text only, not of the cache key, which depends only
        // on the query.
        using var pill = new TextPill($"Find: {query}", Style);
        _visual.SetContent(_contentFactory.BitmapSurface(Key(query), pill.Width, pill.Height, pill.Render));
        // The surface of the query shown before is released, so a typed search does not leave one
        // cached surface per query behind.
        if (_shownKey is { } shown && shown != Key(query)) _contentFactory.ReleaseBitmapSurface(shown);
        _shownKey = Key(query);

        // Centred on the area. Example: a 300-wide pill in a 1000-wide area at left 0 starts at
        // 350. A pill wider than the area gets a negative offset and overhangs both edges.
        var left = area.Left + (area.Width - pill.Width) / 2;
        var top  = area.Top + (area.Height - pill.Height) / 2;
        _visual.SetTransform(new(1, 0, 0, 1, (float) left, (float) top));
    }

    public void Hide()
    {
        _visual.SetTransform(Matrix3x2.CreateScale(0));
    }

    // Keyed on the query, so the pill is re-rasterized as the query changes and the surface is reused as long as it does not.
    private static string Key(string query)
    {
        return $"searchhud:{query}";
    }

    public void Dispose()
    {
        _visual.Dispose();
        if (_shownKey is { } shown) _contentFactory.ReleaseBitmapSurface(shown);
    }
}
