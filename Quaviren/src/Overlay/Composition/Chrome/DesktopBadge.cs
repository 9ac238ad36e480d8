using System.Numerics;
using Quaviren.Composition;
using Quaviren.Composition.Rasterization;
using Quaviren.Foundation.Appearance;
using Quaviren.Geometry;
using Vortice.DirectComposition;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Overlay.Composition.Chrome;

/// <summary>
/// One cell's numeric badge, pinned to its top-left corner with its caption rendered as a pill.
/// <see cref="SizeFor"/> takes the scale the cell currently lands at: the badge paints into
/// <see cref="Visual"/> at <c>1 / Scale</c> so it keeps its own size, and anchors 8 DIP inset from the
/// tile's top-left corner whatever that scale works out to.
/// </summary>
internal sealed class DesktopBadge : IDisposable
{
    private const double FontSize = 15;
    private const double PaddingX = 9;
    private const double PaddingY = 4;
    private const double CornerRadius = 6;

    /// <summary>The inset from the tile's top-left corner, in effective input (DIP) pixels.</summary>
    private const double Inset = 8;

    private static readonly Colour PillColour = new(0, 0, 0, 176);
    private static readonly Colour TextColour = new(255, 255, 255, 255);
    private static readonly TextPillStyle Style = new(
        FontSize, SkiaSharp.SKFontStyleWeight.Normal, PaddingX, PaddingY, CornerRadius, PillColour, TextColour);

    private readonly CompositionContentFactory _contentFactory;
    private string _caption;
    private bool _placed;

    public IDCompositionVisual Visual { get; }

    /// <summary>
    /// Identity — <c>SizeFor</c> overrides this before the badge ever draws; one is the neutral
    /// starting point.
    /// </summary>
    private PerAxisScale _scale = PerAxisScale.Identity;

    public DesktopBadge(CompositionContentFactory contentFactory, string caption, CompositionDevice compositionDevice)
    {
        _contentFactory = contentFactory;
        _caption = caption;
        Visual = compositionDevice.CreateVisual();
    }

    /// <summary>Changes the caption in place — a display retired off the list updates the remaining badges' numbers.</summary>
    public void SetCaption(string caption)
    {
        // An unchanged caption skips the rerasterisation altogether.
        if (caption == _caption)
        {
            return;
        }

        _caption = caption;
        // Before the first SizeFor the scale is not yet known, so the caption is stored and drawn
        // only when SizeFor is called.
        if (_placed)
        {
            Render();
        }
    }

    /// <summary>
    /// Counter-scales the badge for <paramref name="scale"/> so it draws at its own size, re-pinned
    /// inset 8 DIP from the corner.
    /// </summary>
    public void SizeFor(PerAxisScale scale)
    {
        _scale = scale;
        _placed = true;
        Render();
    }

    private void Render()
    {
        using var pill = new TextPill(_caption, Style);
        // The surface is keyed by caption alone, so badges showing the same number can share one
        // bitmap.
        Visual.SetContent(_contentFactory.BitmapSurface(Key(), pill.Render));
        // Dividing by the cell's scale cancels it. Example: with scale 2, the badge draws at
        // factor 0.5 and offset 4, which lands at its own size and 8 DIP inset once the cell's
        // scale is applied.
        Visual.SetTransform(new Matrix3x2(
            (float)(1 / _scale.Horizontal), 0, 0, (float)(1 / _scale.Vertical),
            (float)(Inset / _scale.Horizontal), (float)(Inset / _scale.Vertical)));
    }

    private string Key() => $"desktopbadge:{_caption}";

    public void Dispose() => Visual.Dispose();
}
