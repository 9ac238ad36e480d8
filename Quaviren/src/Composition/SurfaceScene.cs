using Quaviren.Composition.Chrome;
using Quaviren.Windowing;
using Vortice.DirectComposition;
using static VorticeEX.DirectCompositionEX.IDCompositionVisualEX;

namespace Quaviren.Composition;

/// <summary>
/// A surface window's composition tree: the region previews at the
/// bottom of a root visual, with the chrome overlays layered above.
/// One device serves every surface; each window gets its own target
/// over its own window.
/// </summary>
internal sealed class SurfaceScene : IDisposable
{
    private readonly IDCompositionTarget _target;
    private readonly IDCompositionVisual _root;

    public SurfaceScene(IWindow host)
    {
        _root = App.CompositionDevice.CreateVisual();
        // The target is bound to the host window's handle, so the scene must be disposed before
        // that window is destroyed.
        _target = App.CompositionDevice.CreateTarget(host);
        _target.SetRoot(_root);
    }

    /// <summary>Bottom of the stack: the previews must not cover any
    /// chrome.</summary>
    public void Add(DesktopRegionVisual preview) => _root.AddBottomVisual(preview.Root);

    /// <summary>On top of everything added so far: the drag
    /// highlight.</summary>
    public void AddOverlay(DragHighlight highlight) => _root.AddTopVisual(highlight.Visual);

    /// <summary>On top: the focus ring.</summary>
    public void AddOverlay(FocusRing ring) => _root.AddTopVisual(ring.Visual);

    /// <summary>On top: the search HUD.</summary>
    public void AddOverlay(SearchHud hud) => _root.AddTopVisual(hud.Visual);

    /// <summary>On top: the region cover.</summary>
    public void AddOverlay(RegionCover cover) => _root.AddTopVisual(cover.Visual);

    /// <summary>Takes the cover out of the tree.</summary>
    public void Remove(RegionCover cover) => _root.RemoveVisual(cover.Visual);

    /// <summary>
    /// Lifts one preview to the top of the stack: remove and re-add
    /// moves the child within the stack.
    /// </summary>
    public void Raise(DesktopRegionVisual preview) => Reinsert(preview.Root);

    /// <summary>Keeps the drag highlight over the lifted preview.</summary>
    public void Raise(DragHighlight highlight) => Reinsert(highlight.Visual);

    /// <summary>
    /// Remove and re-add is how a visual moves to the top; DirectComposition has no reorder call.
    /// </summary>
    private void Reinsert(IDCompositionVisual visual)
    {
        _root.RemoveVisual(visual);
        _root.AddTopVisual(visual);
    }

    /// <summary>The zoom container goes to the bottom of the stack,
    /// under the chrome this scene owns.</summary>
    public void AddZoomContainer(IDCompositionVisual container) =>
        _root.AddBottomVisual(container);

    public void RemoveZoomContainer(IDCompositionVisual container) =>
        _root.RemoveVisual(container);

    /// <summary>
    /// Takes a region's preview out of the tree.
    /// </summary>
    public void DetachPreview(DesktopRegionVisual preview) => _root.RemoveVisual(preview.Root);

    /// <summary>A region's preview back at the bottom of the stack,
    /// below the chrome.</summary>
    public void ReattachPreview(DesktopRegionVisual preview) =>
        _root.AddBottomVisual(preview.Root);

    /// <summary>
    /// Every scene shares the one device, so this commit also publishes pending changes in every
    /// other surface.
    /// </summary>
    public void Commit() => App.CompositionDevice.Commit();

    public void Dispose()
    {
        // The target is released before the root it still references.
        _target.Dispose();
        _root.Dispose();
    }
}
