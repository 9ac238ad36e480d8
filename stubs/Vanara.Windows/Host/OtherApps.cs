// Stand-in for the other applications on the desktop: their windows open, close and change title
// as those apps decide (driven by the standard-input device or a test).
using Vanara.PInvoke;

namespace Vanara.Windows.Host;

/// <summary>A read-out of one top-level window.</summary>
public sealed record HostWindowInfo(
    HWND Handle,
    string ClassName,
    string Title,
    RECT Bounds,
    uint ProcessId,
    bool Visible,
    bool Cloaked,
    bool Minimized,
    bool Maximized,
    bool Foreground,
    Guid VirtualDesktopId,
    IReadOnlyDictionary<string, nint> Properties);

public sealed partial class DesktopHost
{
    /// <summary>The class name of the windows <see cref="OpenWindow"/> opens.</summary>
    public const string OtherAppWindowClass = "OtherAppWindow";

    /// <summary>
    /// Another app (its own process and thread) opens a window: shown on the current virtual desktop and activated.
    /// </summary>
    public HWND OpenWindow(string title, RECT bounds, string className = OtherAppWindowClass)
    {
        lock (Sync)
        {
            var (processId, threadId) = NewForeignApp();
            using var _ = ActAs(processId, threadId);
            var window = new HostWindow(NextHandle(), className, title, processId, threadId)
            {
                Style = Ws.OverlappedWindow | Ws.Visible,
                Parent = Root,
                Rect = bounds,
                NormalRect = bounds,
                DesktopId = _currentDesktop,
            };
            _windows[window.Handle] = window;
            Root.Children.Insert(TopIndexFor(window, Root), window);
            RaiseLocked(User32.EventConstant.EVENT_OBJECT_CREATE, window);
            RaiseLocked(User32.EventConstant.EVENT_OBJECT_SHOW, window);
            DesktopLog.Write($"window shown: {Describe(window)} at {Describe(bounds)}");
            ActivateLocked(window, raise: false);
            return window.Hwnd;
        }
    }

    /// <summary>The app owning another process's window closes it; false when there is no such window.</summary>
    public bool CloseWindow(HWND handle)
    {
        lock (Sync)
        {
            var window = Find(handle);
            if (window is null || IsOwn(window) || IsShell(window)) return false;
            using var _ = ActAs(window.ProcessId, window.ThreadId);
            RemoveLocked(DoomedBy(window));
            return true;
        }
    }

    /// <summary>The app owning another process's window changes its title.</summary>
    public void SetWindowTitle(HWND handle, string title)
    {
        lock (Sync)
        {
            var window = Find(handle) ?? throw new ArgumentException($"0x{(long)handle.DangerousGetHandle():X} is not a window.", nameof(handle));
            using var _ = ActAs(window.ProcessId, window.ThreadId);
            var before = Describe(window);
            window.Title = title;
            RaiseLocked(User32.EventConstant.EVENT_OBJECT_NAMECHANGE, window);
            if (IsTopLevel(window) && IsSeen(window)) DesktopLog.Write($"window title changed: {before} -> \"{title}\"");
        }
    }

    /// <summary>The first top-level window in z-order with this exact title, or HWND.NULL.</summary>
    public HWND FindWindowByTitle(string title)
    {
        lock (Sync) return Root.Children.FirstOrDefault(it => it.Title == title)?.Hwnd ?? HWND.NULL;
    }

    /// <summary>The top-level windows in z-order (front first).</summary>
    public IReadOnlyList<HostWindowInfo> TopLevelWindows()
    {
        lock (Sync)
            return [.. Root.Children.Select(it => new HostWindowInfo(
                it.Hwnd, it.ClassName, it.Title, it.Rect, it.ProcessId, it.Has(Ws.Visible), CloakFlagsOf(it) != 0,
                it.IsMinimized, it.IsMaximized, Foreground == it, DesktopOfLocked(it), new Dictionary<string, nint>(it.Props)))];
    }
}
