/*
 * Shows a live DWM thumbnail of one window inside a composition container, with an optional drop
 * shadow beneath it. Move and resize calls only record the desired bounds. Render compares those
 * with the last rendered bounds and then rebuilds the thumbnail, repositions the container or does
 * nothing, and reports which. The container is translated so the window's visible frame lands at
 * its offset from the read region, and the shadow sits at the container's origin.
 */
using System.Numerics;
using Quaviren.Composition.Mirrors.HostWindows;
using Quaviren.Composition.Mirrors.Windows.DropShadows;
using Quaviren.Core.Windows.Registry;
using Quaviren.WindowsShellFacade.WindowHandles;
using Quaviren.WindowsShellFacade.Windows.Universal;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Vortice.DirectComposition;
using VorticeEX;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Composition.Mirrors.Windows;

internal sealed class WindowMirror : IDisposable
{
    private readonly CompositionDevice _compositionDevice;
    private readonly MirrorHostWindow _host;
    private readonly WindowDropShadowTextures? _shadowTextures;
    private readonly WindowHandle _window;
    private readonly IDCompositionVisual _container;
    private IWindowMirrorVisual _thumbnail;
    private WindowDropShadow? _shadow;
    /// <summary>
    /// _desired holds the requested window bounds, _rendered the bounds at the last Render, and
    /// _desiredFrame the visible frame, which can lie inside the bounds.
    /// </summary>
    private ScreenRect _desired;
    private ScreenRect _rendered;
    private ScreenRect _desiredFrame;

    public WindowMirror(RegistryWindow window, MirrorHostWindow host, WindowDropShadowTextures? shadowTextures,
        CompositionDevice compositionDevice, ScreenRect readFrom)
    {
        _window = window.Handle;
        _host = host;
        _shadowTextures = shadowTextures;
        _compositionDevice = compositionDevice;
        _desired = window.Bounds;
        _rendered = _desired;
        _desiredFrame = window.Handle.FrameBounds;

        _thumbnail = IWindowMirrorVisualFactory.Current.OfVisibleFrame(host, window.Handle, _desired, _desiredFrame);
        _container = compositionDevice.CreateVisual();
        _container.AddTopVisual(_thumbnail.Visual);
        PlaceInReadRegion(readFrom);
    }

    public IDCompositionVisual Visual => _container;
    public ScreenRect DesiredFrame => _desiredFrame;
    public bool IsDressedInShadow => _shadow is not null;

    public void MoveTo(ScreenPoint topLeft)
    {
        // The frame moves by the same offset as the bounds: going from (100,100) to (150,80)
        // shifts it by (50,-20).
        _desiredFrame = _desiredFrame.TranslatedBy(topLeft - _desired.TopLeft);
        _desired = _desired with { TopLeft = topLeft };
    }

    public void ResizeTo(ScreenSize size) => _desired = _desired with { Size = size };

    public void RefreshDesiredFrame() => _desiredFrame = _window.FrameBounds;

    public WindowMirrorRenderOutcome Render(ScreenRect readFrom, bool readRegionChanged)
    {
        var outcome = WindowMirrorRenderOutcome.Unchanged;
        // A size change takes precedence over a move: the frame is reread from the window, the
        // thumbnail is rebuilt for the new crop, and the container is placed again.
        if (_desired.Size != _rendered.Size)
        {
            _desiredFrame = _window.FrameBounds;
            RecreateThumbnailAtNewExtent();
            PlaceInReadRegion(readFrom);
            outcome = WindowMirrorRenderOutcome.Resized;
        }
        else if (readRegionChanged || _desired.TopLeft != _rendered.TopLeft)
        {
            PlaceInReadRegion(readFrom);
            outcome = WindowMirrorRenderOutcome.Moved;
        }

        // Storing the rendered bounds makes a later call with no new requests and
        // readRegionChanged false return Unchanged.
        _rendered = _desired;
        return outcome;
    }

    public void DressInShadow()
    {
        if (_shadow is not null) return;
        var textures = _shadowTextures ?? throw new InvalidOperationException("Dressed a " +
            "WindowMirror created without shadow textures — its owner draws no shadows");

        _shadow = new WindowDropShadow(_compositionDevice, textures, _desiredFrame.Size);
        // Zero, because the thumbnail's origin is the frame's top-left, where the container is
        // anchored.
        _shadow.PlaceFrameTopLeftAt(Vector2.Zero);
        // Inserted below the thumbnail so the shadow never covers the window image.
        _container.AddVisualBelow(_shadow.Visual, _thumbnail.Visual);
    }

    public void StripShadow()
    {
        if (_shadow is null) return;
        _container.RemoveVisual(_shadow.Visual);
        _shadow.Dispose();
        _shadow = null;
    }

    public void RefitShadowToFrame() => _shadow?.ResizeTo(_desiredFrame.Size);

    public bool WearActiveWindowShadow(bool isActiveWindow) => _shadow?.SetIsActiveWindow(isActiveWindow) ?? false;

    public void Dispose()
    {
        _shadow?.Dispose();
        _thumbnail.Dispose();
        _container.Dispose();
    }

    private void RecreateThumbnailAtNewExtent()
    {
        var thumbnail = IWindowMirrorVisualFactory.Current.OfVisibleFrame(_host, _window, _desired, _desiredFrame);
        // The new thumbnail is added and committed before the old one is removed, so the composed
        // tree always holds one of them.
        _container.AddVisualAbove(thumbnail.Visual, _thumbnail.Visual);
        _compositionDevice.Commit();
        _container.RemoveVisual(_thumbnail.Visual);
        _thumbnail.Dispose();
        _thumbnail = thumbnail;
    }

    private void PlaceInReadRegion(ScreenRect readFrom)
    {
        // Example: a frame left of 500 and a read region left of 100 give x 400.
        _container.SetTransform(Matrix3x2.CreateTranslation(
            (float)(_desiredFrame.Left - readFrom.Left),
            (float)(_desiredFrame.Top - readFrom.Top)));
    }
}
