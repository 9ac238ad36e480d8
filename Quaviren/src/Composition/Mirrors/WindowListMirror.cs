using Quaviren.Composition.Mirrors.HostWindows;
using Quaviren.Composition.Mirrors.Windows;
using Quaviren.Composition.Mirrors.Windows.DropShadows;
using Quaviren.Core.EventsEX;
using Quaviren.Core.Windows.Registry;
using Quaviren.Events;
using Quaviren.Events.Windows;
using Quaviren.WindowsShellFacade.WindowHandles;
using Quaviren.WindowsShellFacade.Windows.Universal;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Vortice;
using Vortice.DirectComposition;
using VorticeEX.DirectCompositionEX;
using static VorticeEX.DirectCompositionEX.IDCompositionVisualEX;

namespace Quaviren.Composition.Mirrors;

/// <summary>
/// A list of windows mirrored live into one visual, read from a screen region: each window is a
/// <see cref="WindowMirror"/> placed where it sits in that region, stacked in the windows' own
/// order, the region's edges clipping what lies outside. A live-from-events list follows the shown
/// windows as they move and resize; an owner-driven one changes only when its owner shows a new list.
/// </summary>
internal sealed partial class WindowListMirror : IDisposable
{
    private readonly CompositionDevice _compositionDevice;
    private readonly IDCompositionVisual _container;
    private readonly MirrorHostWindow _host;
    private readonly WindowRegistry _windowRegistry;
    private readonly WindowDropShadowRendering _shadowRendering;
    private readonly IDisposable? _windowEvents;

    /// <summary>Each shown window's mirror, by its handle, in no particular order.</summary>
    private readonly Dictionary<WindowHandle, WindowMirror> _mirrors = [];

    /// <summary>
    /// Window events arrive on the thread that publishes them, while the owner shows and clears on
    /// its own; the list changes under this lock only.
    /// </summary>
    private readonly Lock _lock = new();

    public IDCompositionVisual Visual => _container;

    private sealed partial class Selection
    {
        private readonly List<WindowHandle> _include;
        private readonly ScreenRect _source;

        public Selection(IReadOnlyList<RegistryWindow> include, ScreenRect source)
        {
            _include = [..include.Select(it => it.Handle)];
            _source  = source;
        }

        /// <summary>The windows shown, topmost first.</summary>
        public IReadOnlyList<WindowHandle> Windows => _include;

        public ScreenRect Source => _source;

        /// <summary>
        /// The empty selection stands for nothing shown; after Clear, the next Show always pushes
        /// an update.
        /// </summary>
        public static readonly Selection Nothing = new([], default);
    }

    private Selection _showing = Selection.Nothing;

    private WindowListMirror(CompositionDevice compositionDevice, WindowRegistry windowRegistry, WindowDropShadowRendering shadowRendering, EventBus? eventBus)
    {
        _compositionDevice = compositionDevice;
        _windowRegistry    = windowRegistry;
        _shadowRendering   = shadowRendering;
        _container         = compositionDevice.CreateVisual();
        _host              = new MirrorHostWindowClass().CreateCloaked();
        _windowEvents      = eventBus?.Subscribe()
            .For<IWindowEvent.Moved>(it => Follow(it.Window))
            .For<IWindowEvent.Resized>(it => Follow(it.Window))
            .For<IWindowEvent.MovedAndResized>(it => Follow(it.Window))
            .For<IWindowEvent.Destroyed>(it => Drop(it.Window));
    }

    /// <summary>
    /// A list that follows its shown windows from the window events on <paramref name="eventBus"/>:
    /// a moved or resized window is re-placed, a destroyed one leaves.
    /// </summary>
    public static WindowListMirror LiveFromEvents(CompositionDevice compositionDevice, WindowRegistry windowRegistry,
        EventBus eventBus, WindowDropShadowRendering shadowRendering) =>
        new(compositionDevice, windowRegistry, shadowRendering, eventBus);

    /// <summary>A list that changes only when its owner shows it a new one.</summary>
    public static WindowListMirror OwnerDriven(CompositionDevice compositionDevice, WindowRegistry windowRegistry,
        WindowDropShadowRendering shadowRendering) =>
        new(compositionDevice, windowRegistry, shadowRendering, eventBus: null);

    /// <summary>
    /// Shows <paramref name="include"/>, topmost first, as they sit in <paramref name="source"/>.
    /// Showing the same windows over the same region again changes nothing.
    /// </summary>
    public void Show(IReadOnlyList<RegistryWindow> include, ScreenRect source)
    {
        using var _ = _lock.EnterScope();
        var wanted  = new Selection(include, source);
        if (wanted.SamePictureAs(_showing))
        {
            return;
        }

        var readRegionChanged = wanted.Source != _showing.Source;
        _showing = wanted;
        // Clipped to the region, so a window reaching past its monitor never draws over the mirror
        // of the monitor beside it.
        _container.SetClip(new RawRectF(0, 0, (float)source.Width, (float)source.Height));

        foreach (var gone in _mirrors.Keys.Except(wanted.Windows).ToList())
        {
            Remove(gone);
        }

        // Re-stacked bottom-up: each window goes on top of those below it.
        foreach (var window in include.Reverse())
        {
            if (_mirrors.TryGetValue(window.Handle, out var mirror))
            {
                mirror.MoveTo(window.Bounds.TopLeft);
                mirror.ResizeTo(window.Bounds.Size);
                mirror.Render(source, readRegionChanged);
                _container.RemoveVisual(mirror.Visual);
            }
            else
            {
                mirror = new WindowMirror(window, _host, ShadowTextures, _compositionDevice, source);
                if (ShadowTextures is not null) mirror.DressInShadow();
                _mirrors[window.Handle] = mirror;
            }
            _container.AddTopVisual(mirror.Visual);
        }

        _compositionDevice.Commit();
    }

    public void Clear()
    {
        using var _ = _lock.EnterScope();
        foreach (var shown in _mirrors.Keys.ToList())
        {
            Remove(shown);
        }

        // Resetting _showing makes the next Show push its selection again even if it is unchanged.
        _showing = Selection.Nothing;
    }

    public void Dispose()
    {
        // Clear visual resources and window
        _windowEvents?.Dispose();
        Clear();
        _host.Dispose();
        _container.Dispose();
    }

    /// <summary>The drop-shadow textures of this device, when this list draws shadows at all.</summary>
    private WindowDropShadowTextures? ShadowTextures =>
        _shadowRendering == WindowDropShadowRendering.Measured ? WindowDropShadowTextures.SharedOn(_compositionDevice) : null;

    /// <summary>A shown window that moved or resized is placed anew where it now sits.</summary>
    private void Follow(WindowHandle handle)
    {
        using var _ = _lock.EnterScope();
        if (!_mirrors.TryGetValue(handle, out var mirror)) return;
        var window = _windowRegistry.Of(handle);
        mirror.MoveTo(window.Bounds.TopLeft);
        mirror.ResizeTo(window.Bounds.Size);
        mirror.RefitShadowToFrame();
        if (mirror.Render(_showing.Source, readRegionChanged: false) != WindowMirrorRenderOutcome.Unchanged)
        {
            _compositionDevice.Commit();
        }
    }

    /// <summary>A shown window that is gone leaves the list.</summary>
    private void Drop(WindowHandle handle)
    {
        using var _ = _lock.EnterScope();
        if (!_mirrors.ContainsKey(handle)) return;
        Remove(handle);
        _compositionDevice.Commit();
    }

    private void Remove(WindowHandle handle)
    {
        var mirror = _mirrors[handle];
        _mirrors.Remove(handle);
        _container.RemoveVisual(mirror.Visual);
        mirror.Dispose();
    }
}
