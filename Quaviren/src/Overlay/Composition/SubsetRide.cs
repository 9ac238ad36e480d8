/*
 * Mirrors only the riding windows, read from a screen rectangle, as an owner-driven window list
 * whose visual the caller stacks into its own tree. The constructor fills the mirror and then sets
 * the starting offset. After that, PlaceAt writes the offset at once and AnimateOffset drives it
 * along a curve. Dispose releases only the mirror.
 */
using System;
using System.Collections.Generic;
using Quaviren.Composition.DeviceAdapters;
using Quaviren.Composition.Mirrors;
using Quaviren.Composition.Mirrors.Windows.DropShadows;
using Quaviren.Core.Windows.Registry;
using Quaviren.Geometry.CoordinateSystems.MirroredRegionSpace;
using Quaviren.Settings.Animations;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using VorticeEX.DirectCompositionEX;

namespace Quaviren.Overlay.Composition;

// A live subset layer above a preview's frame: an owner-driven mirror of just the riding windows,
// read from a screen region. Positioned with an OFFSET (the windows-layer contract), sharing the
// preview's device.
internal sealed class SubsetRide : IDisposable
{
    private readonly WindowListMirror _mirror;
    /// <summary>
    /// Kept after construction because AnimateOffset builds its curves on this same device.
    /// </summary>
    private readonly CompositionDevice _compositionDevice;
    public Vortice.DirectComposition.IDCompositionVisual Visual => _mirror.Visual;

    public SubsetRide(IReadOnlyList<RegistryWindow> riding, ScreenRect readFrom, MirroredRegionOffset appearAt,
        CompositionDevice compositionDevice, WindowRegistry windowRegistry)
    {
        _compositionDevice = compositionDevice;
        _mirror = WindowListMirror.OwnerDriven(_compositionDevice, windowRegistry, WindowDropShadowRendering.Measured);
        _mirror.Show(riding, readFrom);
        // Runs after Show; the default appearAt puts both axes at 0.
        PlaceAt(appearAt);
    }

    public void PlaceAt(MirroredRegionOffset delta)
    {
        // Right goes to X and Down to Y, each narrowed to float.
        Visual.SetOffsetX((float)delta.Right);
        Visual.SetOffsetY((float)delta.Down);
    }

    public void AnimateOffset(MirroredRegionOffset from, MirroredRegionOffset to, AnimationStyle style)
    {
        // Each axis gets its own curve, both with the same style.
        using var offsetX = CompositionAnimation.CreateCurve(_compositionDevice, from.Right, to.Right, style);
        using var offsetY = CompositionAnimation.CreateCurve(_compositionDevice, from.Down, to.Down, style);
        Visual.SetOffsetX(offsetX);
        Visual.SetOffsetY(offsetY);
    }

    public void Dispose() => _mirror.Dispose();
}
