using Quaviren.WindowsSubstrate.Abstractions.WallpaperDisplayTakeover;
using Vanara.PInvoke;
using static Vanara.PInvoke.User32;

namespace Quaviren.WindowsSubstrate.WallpaperDisplayTakeover;

/// <summary>
/// One live desktop-wallpaper attachment: owns the layout that knows how to stack the
/// content under the icons, the current attachment, and two WinEvent hooks — one that
/// re-attaches when the watched worker window is destroyed, and one that re-asserts
/// the stacking when the host's children are reordered. Disposing restores the target
/// window to the state captured when it was first wrapped.
/// </summary>
public sealed class WallpaperMount : IWallpaperMount
{
    /// <summary>
    /// Not readonly: a re-attach replaces it with a freshly found Progman after Explorer restarts.
    /// </summary>
    private ProgramManagerWindow _desktop;
    private readonly DesktopWallpaperLayout _layout;
    private readonly WallpaperContentWindow _content;
    private readonly Action<string>? _diagnostics;
    /// <summary>
    /// Delegates are kept in fields so the garbage collector cannot collect them while native hooks
    /// still call them.
    /// </summary>
    private readonly Vanara.PInvoke.User32.WinEventProc _onShellWindowDestroyed;
    private readonly Vanara.PInvoke.User32.SafeHWINEVENTHOOK _shellWindowDestroyedHook;
    private readonly Vanara.PInvoke.User32.WinEventProc _onDesktopReordered;
    private readonly Vanara.PInvoke.User32.SafeHWINEVENTHOOK _desktopReorderedHook;
    private WallpaperAttachment _attachment;
    private bool _disposed;
    private bool _detached;

    /// <summary>Invoked once when the watched worker window was destroyed and re-attaching failed — the consumer is expected to re-establish the mount.</summary>
    public event Action? Detached;

    private WallpaperMount(
        ProgramManagerWindow desktop,
        DesktopWallpaperLayout layout,
        WallpaperContentWindow content,
        WallpaperAttachment attachment,
        Action<string>? diagnostics)
    {
        _desktop = desktop;
        _layout = layout;
        _content = content;
        _attachment = attachment;
        _diagnostics = diagnostics;

        // Drives the re-attach on worker destruction below.
        _onShellWindowDestroyed = OnShellWindowDestroyed;
        // Thread and process ids of 0 hook every process; out-of-context hooks run on this
        // thread's message loop, so it must pump messages.
        _shellWindowDestroyedHook = SetWinEventHook(
            EventConstant.EVENT_OBJECT_DESTROY, EventConstant.EVENT_OBJECT_DESTROY,
            Vanara.PInvoke.HINSTANCE.NULL, _onShellWindowDestroyed,
            0, 0, WINEVENT.WINEVENT_SKIPOWNPROCESS);

        // Re-asserts the stay-beneath-icons placement whenever the host reorders its children.
        _onDesktopReordered = OnDesktopReordered;
        _desktopReorderedHook = SetWinEventHook(
            EventConstant.EVENT_OBJECT_REORDER, EventConstant.EVENT_OBJECT_REORDER,
            Vanara.PInvoke.HINSTANCE.NULL, _onDesktopReordered,
            0, 0, WINEVENT.WINEVENT_SKIPOWNPROCESS);
    }

    /// <summary>Attaches the content with the given layout and returns the mount, or restores the content and returns null when the layout could not attach.</summary>
    internal static WallpaperMount? TryCreate(
        ProgramManagerWindow desktop,
        DesktopWallpaperLayout layout,
        WallpaperContentWindow content,
        Action<string>? diagnostics)
    {
        // A failed attach may have partly changed the window's style or parent, so it is restored
        // before returning null.
        if (layout.Attach(desktop, content) is not { } attachment)
        {
            content.RestoreToPristineState();
            return null;
        }
        return new WallpaperMount(desktop, layout, content, attachment, diagnostics);
    }

    /// <summary>Removes the event hooks and restores the window to its captured state.</summary>
    public void Dispose()
    {
        // Guards against double disposal restoring the window twice, possibly after its owner has
        // changed it again.
        if (_disposed) return;
        _disposed = true;

        // Hooks are removed before restoring so the restore's own reorder cannot trigger a
        // re-stack.
        _shellWindowDestroyedHook.Dispose();
        _desktopReorderedHook.Dispose();
        _content.RestoreToPristineState();
    }

    private void OnShellWindowDestroyed(
        Vanara.PInvoke.User32.HWINEVENTHOOK hook,
        EventConstant @event,
        Vanara.PInvoke.HWND window,
        ObjectIdentifier objectId,
        int childId,
        uint eventThread,
        uint eventTime)
    {
        // Exact-identity match against the watched WorkerW.
        var destroyed = new DesktopWindow(window);
        // Destroy events fire for every object system-wide; anything other than the watched
        // WorkerW is ignored.
        if (_disposed || _detached || !destroyed.Equals(_attachment.WatchedWorker))
            return;

        _diagnostics?.Invoke($"self-heal: watched WorkerW {destroyed} destroyed; attempting re-attach against the live desktop");
        // The old Progman handle may be dead after an Explorer restart, so it is looked up again.
        _desktop = ProgramManagerWindow.Current();
        // Re-attaches with the same layout; if Explorer's layout changed shape, this attach is
        // expected to return null.
        if (_layout.Attach(_desktop, _content) is { } reattached)
        {
            _attachment = reattached;
            _diagnostics?.Invoke($"self-heal: re-attach OK — host={reattached.ParentHost} watched={reattached.WatchedWorker}");
            return;
        }

        // Set before raising the event so later destroy or reorder events are ignored instead of
        // retried.
        _detached = true;
        _diagnostics?.Invoke("self-heal: re-attach failed — the desktop host was torn down (e.g. explorer restart) and is not in a re-attachable state; raising Detached for the owner to re-establish the mount");
        Detached?.Invoke();
    }

    private void OnDesktopReordered(
        Vanara.PInvoke.User32.HWINEVENTHOOK hook,
        EventConstant @event,
        Vanara.PInvoke.HWND window,
        ObjectIdentifier objectId,
        int childId,
        uint eventThread,
        uint eventTime)
    {
        // Exact-identity match against the shell window we attached to — ignores reorder events on unrelated windows on the same desktop.
        var reordered = new DesktopWindow(window);
        // For the classic layout the host is the WorkerW and EnsureStackedBeneathIcons is a no-op.
        if (_disposed || _detached || !reordered.Equals(_attachment.ParentHost))
            return;

        _layout.EnsureStackedBeneathIcons(_desktop, _content);
    }
}
