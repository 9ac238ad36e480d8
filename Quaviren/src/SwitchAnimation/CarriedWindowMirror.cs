using Quaviren.Composition;
using Quaviren.Composition.Mirrors;
using Quaviren.Geometry.VirtualScreenSpace;
using Quaviren.Windowing;
using Vortice.DirectComposition;

namespace Quaviren.SwitchAnimation;

/// <summary>
/// One shared <see cref="WindowListMirror"/> that darkens-and-freezes whichever window is currently
/// being dragged to the other desktop, warmed once at startup and reused per switch.
/// </summary>
internal sealed class CarriedWindowMirror : IDisposable
{
    private readonly WindowListMirror _mirror;
    private readonly ScreenRect _wholeScreen;

    public CarriedWindowMirror(ScreenRect wholeScreen)
    {
        _mirror = new(App.CompositionDevice);
        _wholeScreen = wholeScreen;
    }

    public IDCompositionVisual Visual => _mirror.Visual;

    /// <summary>
    /// Shows and then clears an empty mirror, committing each step, so the cost of the mirror's
    /// first use is paid here at startup rather than on the first switch.
    /// </summary>
    public void Warm()
    {
        // An empty list still runs the full show path, so the first real switch finds it already
        // warmed.
        _mirror.Show([], _wholeScreen);
        App.CompositionDevice.Commit();
        _mirror.Clear();
        App.CompositionDevice.Commit();
    }

    /// <summary>
    /// Shows only this window; any window shown before is replaced.
    /// </summary>
    public void Show(ManagedWindow window) => _mirror.Show([window], _wholeScreen);

    public void Hide() => _mirror.Clear();

    public void Dispose() => _mirror.Dispose();
}
