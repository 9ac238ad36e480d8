using Quaviren.Foundation;
using Quaviren.Geometry.VanaraEX.PInvokeEX;
using Quaviren.Geometry.VirtualScreenSpace;
using Quaviren.Interop;
using Quaviren.UndocumentedDependencies.Dwm;
using Quaviren.Windowing;
using Vortice.DirectComposition;
using VorticeEX.DirectCompositionEX;
using Vanara.PInvoke;
using static VorticeEX.DirectCompositionEX.IDCompositionVisualEX;

namespace Quaviren.Composition.Mirrors;

internal sealed partial class WindowListMirror : IDisposable
{
    private readonly CompositionDevice _compositionDevice;
    private readonly IDCompositionVisual _container;
    private readonly MirrorHostWindow _host;
    private readonly IDCompositionVisual _liveVisual;
    private readonly DwmSharedVisualHandle _thumb;

    private bool _shown;

    public IDCompositionVisual Visual => _container;

    private sealed partial class Selection
    {
        private readonly HashSet<Window> _include;
        private readonly HashSet<Window> _exclude;
        private readonly ScreenRect _source;

        public Selection(IReadOnlyList<Window> include, IReadOnlyList<Window> exclude, ScreenRect source)
        {
            _include = [..include];
            _exclude = [..exclude];
            _source  = source;
        }

        /// <summary>
        /// The empty selection stands for nothing shown; after Clear, the next Show always pushes
        /// an update.
        /// </summary>
        public static readonly Selection Nothing = new([], [], default);
    }

    private Selection _showing = Selection.Nothing;

    public WindowListMirror(CompositionDevice compositionDevice)
    {
        _compositionDevice = compositionDevice;
        _container         = compositionDevice.CreateVisual();
        _host              = new MirrorHostWindowClass().CreateCloaked();
        (_liveVisual, _thumb) = Native.Create(_host.Handle, compositionDevice);
    }

    /// <summary>
    /// The exclusion list is re-enumerated on every call, so windows opened since the last call are
    /// covered too.
    /// </summary>
    public void Show(IReadOnlyList<Window> include, ScreenRect source)
    {
        var exclude = WindowsToExcludeFromMirrors.Current();
        var wanted  = new Selection(include, exclude, source);
        if (wanted.SamePictureAs(_showing))
        {
            return;
        }

        _showing = wanted;
        // _showing is set before the native update, so if the update throws, the same selection is
        // skipped on the next call.
        Native.Update(_thumb, include, exclude, source);

        // The first Show attaches the visual; later ones only commit the changed thumbnail.
        if (_shown)
        {
            // Update the existing visual and only recommit the device.
            _compositionDevice.Commit();
        }
        else
        {
            Reveal();
        }
    }

    private void Reveal()
    {
        _container.AddBottomVisual(_liveVisual);
        _shown = true;
    }

    public void Clear()
    {
        if (_shown)
        {
            _container.RemoveVisual(_liveVisual);
        }

        // Resetting _showing makes the next Show push its selection again even if it is unchanged.
        _shown   = false;
        _showing = Selection.Nothing;
    }

    public void Dispose()
    {
        // Clear visual resources and window

        _liveVisual.Dispose();
        _host.Dispose();
        _container.Dispose();
    }

    [AntiCorruptionLayer]
    private static class Native
    {
        public static (IDCompositionVisual Visual, DwmSharedVisualHandle Thumbnail) Create(HWND host, CompositionDevice compositionDevice)
        {
            DwmUndocumented.DwmpCreateSharedMultiWindowVisual(
                    host,
                    compositionDevice.NativePointer,
                    out var visual,
                    out var thumbnail)
                .ThrowIfFailed();
            return (new IDCompositionVisual(visual), new DwmSharedVisualHandle(thumbnail));
        }

        public static void Update(
            DwmSharedVisualHandle thumb,
            IReadOnlyList<Window> include,
            IReadOnlyList<Window> exclude,
            ScreenRect source)
        {
            var sourceRect    = RECTEX.From(source);
            var destinationSize = SIZEEX.Of(source);
            // Pinned arrays keep the handle buffers fixed for the native call and are released
            // when the method exits.
            using var includeArray = new PinnedArray<HWND>(include.Select(it => it.Handle).ToArray());
            using var excludeArray = new PinnedArray<HWND>(exclude.Select(it => it.Handle).ToArray());

            DwmUndocumented.DwmpUpdateSharedMultiWindowVisual(
                    thumb.Value,
                    includeArray.Pointer,
                    includeArray.Count,
                    excludeArray.Pointer,
                    excludeArray.Count,
                    ref sourceRect,
                    ref destinationSize,
                    1)
                .ThrowIfFailed();
        }
    }

    [AntiCorruptionLayer]
    private static class WindowsToExcludeFromMirrors
    {
        /// <summary>
        ///     Every top-level window except this process's own cloaked ones, among them the mirror hosts.
        /// </summary>
        public static IReadOnlyList<Window> Current()
        {
            var excluded = new List<Window>();
            // Returning true keeps the enumeration going over every top-level window.
            User32.EnumWindows((handle, _) =>
            {
                var enumerated     = new Window(handle);
                if (MustExclude(enumerated))
                {
                    excluded.Add(enumerated);
                }

                return true;
            }, IntPtr.Zero);
            return excluded;
        }

        private static bool MustExclude(Window window)
        {
            // Anything not both in this process and cloaked is excluded, so this process's cloaked
            // hosts are the only windows that are never excluded.
            return !IsOwnCloakedWindow(window);
        }

        private static bool IsOwnCloakedWindow(Window window)
        {
            return window.IsInThisProcess && window.IsCloaked;
        }
    }
}
