/*
 * Shows a group of windows, with measured drop shadows, through an owner-driven window list mirror
 * across one fixed screen rectangle, and hides them again. The rectangle given at construction is
 * reused for every Show. Visual exposes the mirror's visual so a scene can attach it.
 */
using System.Collections.Generic;
using Quaviren.Composition.Mirrors;
using Quaviren.Composition.Mirrors.Windows.DropShadows;
using Quaviren.Core.Windows;
using Quaviren.Core.Windows.Registry;
using Quaviren.Core.Windows.Registry.Managed;
using Vortice.DirectComposition;
using VorticeEX.DirectCompositionEX;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

namespace Quaviren.SwitchAnimation.Composition;

internal sealed class CarriedWindowMirror : IDisposable
{
    private readonly CompositionDevice _compositionDevice;
    private readonly WindowListMirror _mirror;
    private readonly ScreenRect _wholeScreen;

    public CarriedWindowMirror(
        ScreenRect wholeScreen,
        CompositionDevice compositionDevice,
        WindowRegistry windowRegistry)
    {
        _compositionDevice = compositionDevice;
        _mirror = WindowListMirror.OwnerDriven(
            _compositionDevice,
            windowRegistry,
            WindowDropShadowRendering.Measured);
        _wholeScreen = wholeScreen;
    }

    public IDCompositionVisual Visual => _mirror.Visual;

    /// <summary>
    /// Runs one show-and-clear cycle with no windows, committing the device after each step, so the
    /// mirror has been through both states before any real Show.
    /// </summary>
    public void Warm()
    {
        _mirror.Show([], _wholeScreen);
        _compositionDevice.Commit();
        _mirror.Clear();
        _compositionDevice.Commit();
    }

    public void Show(IReadOnlyList<ManagedWindow> windows) => _mirror.Show(windows, _wholeScreen);

    public void Hide() => _mirror.Clear();

    public void Dispose() => _mirror.Dispose();
}
