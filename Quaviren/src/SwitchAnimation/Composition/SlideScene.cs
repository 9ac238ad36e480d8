/*
 * Builds a two-level composition tree bound into the host. The sliding root is the bottom child of
 * the scene root and holds the panels, so one offset on it moves every panel together. Carried
 * windows are added to the scene root just above the sliding root, so glide offsets do not move
 * them. Glide animates the sliding root's offset, and Rest sets it back to zero.
 */
using System;
using Quaviren.Composition.DeviceAdapters;
using Quaviren.Core.Windows.Owned;
using VorticeEX.DirectCompositionEX;
using Vortice.DirectComposition;
using ScreenPoint     = Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace.ScreenPoint;

namespace Quaviren.SwitchAnimation.Composition;

// Composition state. The window's visual tree: the sliding root under the scene root, carried windows above the sliding root. Owns the bind into the host.
internal sealed class SlideScene : IDisposable
{
    private readonly IVisualTreeWindowBinding _windowBinding;
    private readonly IDCompositionVisual _sceneRoot;
    private readonly IDCompositionVisual _slidingRoot;

    public SlideScene(ICompositionHost host, CompositionDevice compositionDevice)
    {
        _sceneRoot = compositionDevice.CreateVisual();
        _slidingRoot = compositionDevice.CreateVisual();

        _sceneRoot.AddBottomVisual(_slidingRoot);
        // The scene root is bound only after the sliding root is attached, so the host receives
        // the complete tree.
        _windowBinding = IVisualTreeWindowBinder.Current.BindVisualTreeInto(host, _sceneRoot);
    }

    public void AddPanel(SlidePanel panel) => _slidingRoot.AddBottomVisual(panel.Root);
    public void RemovePanel(SlidePanel panel) => _slidingRoot.RemoveVisual(panel.Root);

    public void AddCarriedWindow(CarriedWindowMirror carried) => _sceneRoot.AddVisualAbove(carried.Visual, _slidingRoot);
    public void RemoveCarriedWindow(CarriedWindowMirror carried) => _sceneRoot.RemoveVisual(carried.Visual);

    public void Glide(GlideMotion motion)
    {
        // Each built animation is disposed right after being set on the visual.
        using (IDCompositionAnimation horizontal = motion.BuildHorizontalOffset()) _slidingRoot.SetOffsetX(horizontal);
        using (IDCompositionAnimation vertical = motion.BuildVerticalOffset()) _slidingRoot.SetOffsetY(vertical);
    }

    public void Rest()
    {
        _slidingRoot.SetOffsetX(0f);
        _slidingRoot.SetOffsetY(0f);
    }

    public void Dispose()
    {
        // Both visuals are disposed before the binding that ties the scene root to the host.
        _slidingRoot.Dispose();
        _sceneRoot.Dispose();
        _windowBinding.Dispose();
    }
}
