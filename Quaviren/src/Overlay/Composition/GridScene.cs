using System;
using Quaviren.Composition;
using Quaviren.Composition.DeviceAdapters;
using Quaviren.Core.Windows.Owned;
using Quaviren.Overlay.Composition.Chrome;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Overlay.Composition;

// Binds a root visual into a composition host's window through the current binder and owns that
// root. Dispose unbinds, then releases the root.
internal sealed class GridScene : IDisposable
{
    private readonly IVisualTreeWindowBinding _windowBinding;
    private readonly Vortice.DirectComposition.IDCompositionVisual _root;

    /// <summary>
    /// The root is created before binding, so the binder always gets a live visual; this scene owns
    /// the root.
    /// </summary>
    public GridScene(ICompositionHost host, CompositionDevice compositionDevice)
    {
        _root = compositionDevice.CreateVisual();
        _windowBinding = IVisualTreeWindowBinder.Current.BindVisualTreeInto(host, _root);
    }

    // Previews sit at the bottom of the stack, so chrome draws on top; a layer brought to the front
    // is removed and re-added at the top.
    public void Add(DesktopMonitorListPreviewVisual preview) => _root.AddBottomVisual(preview.Root);
    public void AddAbovePreviews(FocusRing ring) => _root.AddTopVisual(ring.Visual);
    public void AddAbovePreviews(SearchHud hud) => _root.AddTopVisual(hud.Visual);
    public void AddAbovePreviews(PreviewCover cover) => _root.AddTopVisual(cover.Visual);
    public void Remove(PreviewCover cover) => _root.RemoveVisual(cover.Visual);

    public void BringToFront(DesktopMonitorListPreviewVisual preview) => Reinsert(preview.Root);
    public void BringToFront(FocusRing ring) => Reinsert(ring.Visual);

    /// <summary>
    /// Remove then re-add, so the visual ends topmost even if it was already in the tree.
    /// </summary>
    private void Reinsert(Vortice.DirectComposition.IDCompositionVisual visual)
    {
        _root.RemoveVisual(visual);
        _root.AddTopVisual(visual);
    }

    /// <summary>
    /// The zoom container also goes to the bottom, under every preview and chrome.
    /// </summary>
    public void AddZoomContainer(Vortice.DirectComposition.IDCompositionVisual container) => _root.AddBottomVisual(container);
    public void RemoveZoomContainer(Vortice.DirectComposition.IDCompositionVisual container) => _root.RemoveVisual(container);

    // Takes a preview out of this tree, and puts it back at the bottom.
    public void DetachPreview(DesktopMonitorListPreviewVisual preview) => _root.RemoveVisual(preview.Root);
    public void ReattachPreview(DesktopMonitorListPreviewVisual preview) => _root.AddBottomVisual(preview.Root);

    public void Dispose()
    {
        // Unbind first, so the host window never points at a released root.
        _windowBinding.Dispose();
        _root.Dispose();
    }
}
