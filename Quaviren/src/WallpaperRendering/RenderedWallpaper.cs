using System.Numerics;
using Compze.Internals.Logging;
using Quaviren.Composition;
using Quaviren.Composition.DeviceAdapters;
using Quaviren.Composition.Wallpapers;
using Quaviren.Core.Threading;
using Quaviren.Core.Windows.Owned;
using Quaviren.Desktops.Backgrounds;
using Quaviren.Geometry;
using Quaviren.WindowsShellFacade.WindowHandles;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Quaviren.WindowsSubstrate.Abstractions.WallpaperDisplayTakeover;
using Quaviren.WindowsSubstrate.Abstractions.WindowSystem;
using Vortice.DirectComposition;
using VorticeEX.DirectCompositionEX;
using Monitor = Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace.Monitor;

namespace Quaviren.WallpaperRendering;

/// <summary>
/// The desktop's wallpaper, painted by Quaviren itself instead of Windows: a window covering the
/// whole virtual screen, mounted beneath every ordinary window so they all Z-order above it without
/// anything further needing to know.
/// </summary>
/// <remarks>
/// The window and its composition scene are built once and kept warm, so switching between two
/// desktops' wallpapers is a matter of swapping the root visual's contents rather than
/// (re)mounting anything on the critical path.
/// </remarks>
internal sealed partial class RenderedWallpaper : IDisposable
{
    private static readonly ILogger Log = CompzeLogger.For<RenderedWallpaper>();

    /// <summary>
    /// At the 500 ms retry interval, this gives the shell about 15 seconds to bring the desktop
    /// back.
    /// </summary>
    private const int GiveUpAfterAttempts = 30;

    private readonly VirtualScreen _screen;
    private readonly CompositionContentFactory _contentFactory;
    private readonly CompositionDevice _compositionDevice;
    private readonly IWallpaperDisplayTakeover _takeover;
    private readonly IUiThread _uiThread;
    private readonly WallpaperHostWindowClass _hostWindows = new();

    private DesktopBackground _background;
    private WallpaperHostWindow? _host;
    private WallpaperScene? _scene;
    private IWallpaperMount? _mount;

    private IUiThreadTimer? _reestablish;
    private bool _disposed;

    public RenderedWallpaper(
        CompositionContentFactory contentFactory,
        CompositionDevice compositionDevice,
        IWallpaperDisplayTakeover takeover,
        VirtualScreen screen,
        IUiThread uiThread,
        DesktopBackground initialBackground)
    {
        _contentFactory = contentFactory;
        _compositionDevice = compositionDevice;
        _takeover = takeover;
        _screen = screen;
        _uiThread = uiThread;
        _background = initialBackground;

        // Mount can leave _mount null, in which case IsLive is false and Windows' own wallpaper
        // stays.
        Mount();
    }

    /// <summary>
    /// False while nothing is mounted - the shell has bounced and Explorer has not yet given the
    /// desktop back, or a mount has otherwise failed - in which case Windows' own wallpaper is what
    /// is actually on screen and <see cref="Show"/> has nothing to fade to.
    /// </summary>
    public bool IsLive => _mount is not null;

    /// <summary>
    /// Show <paramref name="background"/> as the desktop's wallpaper by swapping the contents of the
    /// warm <see cref="WallpaperScene"/>, if there is one.
    /// </summary>
    public void Show(DesktopBackground background)
    {
        // Kept even with no scene, so the next successful mount can show the latest background.
        _background = background;
        _scene?.Show(background, _screen);
    }

    private void ReestablishAfterShellRestart()
    {
        if (_disposed) return;

        // The foreign window the mount was parented under is gone now, so its mount object cannot
        // drive anything - replace it silently.
        Log.Info("The desktop wallpaper host was torn down (likely a shell restart); re-establishing it.");
        // Mount first, then host, matching the order Dispose uses.
        _mount?.Dispose();
        _mount = null;

        TearDownHost(); // the host belonged to the window that is gone now, not the new shell

        RetryMountUntilTheDesktopIsBack();
    }

    private void RetryMountUntilTheDesktopIsBack()
    {
        var attempts = 0;
        // Any earlier retry timer is stopped, so only one retry loop ever runs.
        _reestablish?.Stop();
        IUiThreadTimer? retry = null;
        retry = _uiThread.NewTimer(() =>
        {
            Mount();
            // Stops on the first mount that succeeds or after the last allowed attempt, whichever
            // comes first.
            if (_mount is null && ++attempts < GiveUpAfterAttempts) return;

            retry!.Stop();
            if (ReferenceEquals(_reestablish, retry)) _reestablish = null;

            if (_mount is null)
                Log.Info("Gave up re-establishing the rendered wallpaper; Windows' own wallpaper remains.");
        });
        _reestablish = retry;
        _reestablish.Start(TimeSpan.FromMilliseconds(500));
    }

    /// <summary>
    /// The <see cref="WallpaperScene"/> and host together - the host (and so the composition tree
    /// bound to it) belongs to the window the mount parented under, however that window went away.
    /// </summary>
    private void TearDownHost()
    {
        _host?.Dispose();
        _host = null;
        _scene?.Dispose();
        _scene = null;
    }

    public void Dispose()
    {
        // Safe to call twice; the flag also stops a shell restart arriving after disposal from
        // remounting.
        if (_disposed) return;
        _disposed = true;

        _reestablish?.Stop();
        _reestablish = null;

        _mount?.Dispose();
        _mount = null;

        TearDownHost();
    }
}

/// <summary>
/// The host window a <see cref="WallpaperScene"/> binds its composition target to.
/// </summary>
internal sealed class WallpaperHostWindow(OwnedWindowHandle handle) : StaticWindow(handle), ICompositionHost
{
    public nint IntPointer => Handle.IntPointer;
}

/// <summary>
/// A <c>STATIC</c> host: a visible tool popup that never activates and has no redirection bitmap,
/// so what shows is only what its composition target draws.
/// </summary>
internal sealed class WallpaperHostWindowClass : NativeWindowClass<WallpaperHostWindow>
{
    protected override string ClassName => "STATIC";

    protected override WindowStyles Styles => new(
        Vanara.PInvoke.User32.WindowStyles.WS_POPUP | Vanara.PInvoke.User32.WindowStyles.WS_VISIBLE,
        Vanara.PInvoke.User32.WindowStylesEx.WS_EX_TOOLWINDOW | Vanara.PInvoke.User32.WindowStylesEx.WS_EX_NOREDIRECTIONBITMAP | Vanara.PInvoke.User32.WindowStylesEx.WS_EX_NOACTIVATE);

    protected override WallpaperHostWindow NewWindow(OwnedWindowHandle handle) => new(handle);

    /// <summary>
    /// Placed one screen-height above the given rectangle, so the visible popup starts out of view.
    /// </summary>
    public WallpaperHostWindow CreateOffScreen(ScreenRect screen)
        => Create(null, (int)screen.Left, (int)(screen.Top - screen.Height), (int)screen.Width, (int)screen.Height);
}

/// <summary>
/// Everything composition-side of a <see cref="RenderedWallpaper"/> that outlives any one wallpaper -
/// the composition target and its root visual - so that switching what is shown is a matter of
/// replacing the root's children and one <c>Commit()</c>.
/// </summary>
internal sealed class WallpaperScene : IDisposable
{
    private readonly CompositionContentFactory _contentFactory;
    private readonly CompositionDevice _compositionDevice;
    private readonly IVisualTreeWindowBinding _target;
    private readonly IDCompositionVisual _root;

    /// <summary>
    /// The visuals currently on the root - the per-monitor colour and the per-monitor image for
    /// whatever background is being shown - disposed and rebuilt when that background changes.
    /// </summary>
    private readonly List<IDCompositionVisual> _shown = [];

    public WallpaperScene(CompositionContentFactory contentFactory, CompositionDevice compositionDevice, ICompositionHost host)
    {
        _contentFactory = contentFactory;
        _compositionDevice = compositionDevice;

        _root = _compositionDevice.CreateVisual();
        _target = IVisualTreeWindowBinder.Current.BindVisualTreeInto(host, _root);
    }

    /// <summary>
    /// Replace what is shown with <paramref name="background"/>: a colour visual behind the image,
    /// one of each per monitor (colour visuals only come in "one source rect, one render target"
    /// form, so spanning a mixed-DPI pair with each display's colour at its own DPI means one visual
    /// each anyway), the whole thing in virtual-screen coordinates.
    /// </summary>
    public void Show(DesktopBackground background, VirtualScreen screen)
    {
        // Old visuals are detached and disposed before the new ones are added, so the root never
        // holds two backgrounds.
        foreach (var old in _shown) { _root.RemoveVisual(old); old.Dispose(); }
        _shown.Clear();

        // Each monitor's colour, with its image above it - a monitor whose background has no
        // image shows the colour alone rather than nothing at all.
        foreach (var monitor in screen.Monitors)
            PaintMonitor(background, monitor, screen.Bounds);

        // A single commit, so every monitor changes together.
        _compositionDevice.Commit();
    }

    /// <summary>
    /// <see cref="Show">Show</see>'s image visuals as plans only - exactly what it would
    /// create, and nothing created - so the same sums can be tested against the same arguments
    /// without a composition device, which cannot exist without a window to serve as the target.
    /// One entry per monitor, however many of them the image ends up covering; a colour-only
    /// background has none, and that is said rather than hidden.
    /// </summary>
    public static IEnumerable<WallpaperPlan> PlansFor(DesktopBackground background, VirtualScreen screen)
    {
        if (background.Image is not { } image) yield break;

        foreach (var monitor in screen.Monitors)
            yield return WallpaperPlan.For(image, new PixelSize(NativeWidth(monitor), NativeHeight(monitor)), monitor.Bounds, screen.Bounds, background.Colour);
    }

    /// <summary>
    /// Colour and image for one monitor, the image sized by the same native width and height
    /// <see cref="PlansFor"/> hands to <see cref="WallpaperPlan.For"/>.
    /// </summary>
    private void PaintMonitor(DesktopBackground background, Monitor monitor, ScreenRect screen)
    {
        // Monitor space first; down one level the colour goes behind the image, which is the order
        // they need.
        var placement = Matrix3x2.CreateTranslation(
            (float)(monitor.Bounds.Left - screen.Left),
            (float)(monitor.Bounds.Top - screen.Top));

        var colour = _contentFactory.CreateSolidVisual(background.Colour);
        // The colour visual is unit-sized, so scaling by the monitor's size fills exactly that
        // monitor.
        colour.SetTransform(Matrix3x2.CreateScale(
            (float)monitor.Bounds.Width, (float)monitor.Bounds.Height) * placement);
        // Added at the bottom so that, across monitors, colours stay under every image.
        IDCompositionVisualEX.AddBottomVisual(_root, colour);
        _shown.Add(colour);

        // A colour-only background stops here with one visual for this monitor.
        if (background.Image is not { } image) return;

        var width = NativeWidth(monitor);
        var height = NativeHeight(monitor);

        var visual = _contentFactory.CreateWallpaperImageVisual(image, background.Colour, new PixelSize(width, height), monitor.Bounds);
        // Back down to one unit per native pixel, so the plan's rect is expressed in the hardware
        // pixels it says it decodes - everything below DirectComposition (the surface's size,
        // composited 1:1 under the monitor's DPI) then maps those pixels onto this monitor's own
        // height for height, all or, off-aspect, the centre part of the width.
        visual.SetTransform(Matrix3x2.CreateScale(
                (float)(monitor.Bounds.Width / width),
                (float)(monitor.Bounds.Height / height))
            * placement);
        // AddVisualAbove, not "ABOVE with no reference" - the latter inserts below every child of
        // the parent, which in presentation order is the very bottom, behind the colour too.
        IDCompositionVisualEX.AddVisualAbove(_root, visual, colour);
        _shown.Add(visual);
    }

    /// <remarks>
    /// This is the native coordinate space the virtual screen is composed in, one unit per pixel,
    /// so a monitor's size in it *is* its native size, never less than one pixel.
    /// </remarks>
    private static int NativeWidth(Monitor monitor) => Math.Max(1, (int)monitor.Bounds.Width);

    /// <summary>
    /// Like NativeWidth, at least one pixel so the scale divisions above never divide by zero.
    /// </summary>
    private static int NativeHeight(Monitor monitor) => Math.Max(1, (int)monitor.Bounds.Height);

    public void Dispose()
    {
        foreach (var visual in _shown)
            visual.Dispose();
        _shown.Clear();

        // The target is released before the root it holds.
        _target.Dispose();
        _root.Dispose();
    }
}
