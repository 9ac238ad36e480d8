/*
 * Shows the current search as a "Find: " pill centred in an overlay area. The pill is rasterized
 * through the shared content factory under a key per query. The surface of the previously shown
 * query is released once a different one replaces it. Hiding scales the visual to zero rather than
 * removing it, and the constructor hides it so the HUD starts invisible.
 */
using System.Numerics;
using Quaviren.Composition;
using Quaviren.Composition.Rasterization;
using Quaviren.Foundation.Appearance;
using Quaviren.Geometry.CoordinateSystems.OverlaySpace;
using SkiaSharp;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Overlay.Composition.Chrome;

internal sealed class SearchHud : IDisposable
{
    public SearchHud(CompositionContentFactory contentFactory, CompositionDevice compositionDevice)
    {
        _contentFactory = contentFactory;
        _visual = compositionDevice.CreateVisual();
        Hide();
    }

    private static readonly Colour PillColour = new(0x00, 0x00, 0x00, 0xD0);
    private static readonly Colour TextColour = new(0xFF, 0xFF, 0xFF, 0xFF);
    private static readonly TextPillStyle Style = new(FontSize: 40, Weight: SKFontStyleWeight.SemiBold,
        PaddingX: 28, PaddingY: 16, CornerRadius: 14, Pill: PillColour, Text: TextColour);
    private const double FontSize = 40;
    private const double PaddingX = 28;
    private const double PaddingY = 16;
    private const double CornerRadius = 14;

    private readonly CompositionContentFactory _contentFactory;
    private readonly Vortice.DirectComposition.IDCompositionVisual _visual;
    private string? _shownKey;

    public Vortice.DirectComposition.IDCompositionVisual Visual => _visual;

    public void Show(string query, OverlayRect area)
    {
        using var pill = new TextPill("Find: " + query, Style);
        // The new surface is set on the visual before the old one is released below.
        _visual.SetContent(_contentFactory.BitmapSurface(Key(query), pill.Render));
        // The surface of the query shown before is released, so a typed search does not leave one
        // cached surface per query behind.
        if (_shownKey is { } shown && shown != Key(query)) _contentFactory.ReleaseBitmapSurface(shown);
        _shownKey = Key(query);
        // Centred in the given area.
        var left = area.Left + (area.Width - pill.Width) / 2d;
        var top = area.Top + (area.Height - pill.Height) / 2d;
        _visual.SetTransform(Matrix3x2.CreateTranslation((float)left, (float)top));
    }

    public void Hide()
    {
        // Scale 0 collapses the visual to nothing. The next `Show` replaces this transform with a
        // plain translation, which makes it visible again.
        _visual.SetTransform(Matrix3x2.CreateScale(0));
    }

    private static string Key(string query) => "searchhud:" + query;

    public void Dispose()
    {
        _visual.Dispose();
        // Earlier surfaces were already released in `Show`, so only the last shown one is left to
        // release here.
        if (_shownKey is { } shown) _contentFactory.ReleaseBitmapSurface(shown);
    }
}
