// Stand-in for the Windows desktop host (user32 window manager, input, DWM, shell) that Vanara's
// User32, Gdi32, DwmApi and Shell32 bindings call: one in-memory desktop per process.
using Vanara.PInvoke;
using Vanara.Windows.Devices;

namespace Vanara.Windows.Host;

/// <summary>
/// The in-memory Windows desktop of this process: windows, message queues, input, hooks, monitors,
/// virtual desktops, wallpaper and the screen. The Vanara stand-in classes (<see cref="User32"/>,
/// <see cref="Gdi32"/>, <see cref="DwmApi"/>, <see cref="Shell32"/>) work over it; its public members are
/// the host API for other stand-ins and tests (other apps' windows, virtual desktops, monitors, devices).
/// Every user-visible change is written to standard error as one line starting with <c>[desktop] </c>.
/// </summary>
public sealed partial class DesktopHost
{
    private static readonly Lazy<DesktopHost> Instance = new(() => new DesktopHost(), LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>The desktop of this process.</summary>
    public static DesktopHost Current => Instance.Value;

    /// <summary>Guards all model state; user callbacks are never invoked while it is held.</summary>
    internal readonly Lock Sync = new();

    // Process and thread ids of the other parties on the desktop. Real Linux ids never exceed 2^22
    // (pid_max), so ids from 0x400000 on cannot collide with this process or its threads.
    internal readonly uint OwnProcessId = (uint)Environment.ProcessId;
    internal const uint SystemProcessId = 0x40_0004;
    internal const uint SystemThreadId = 0x40_0006;
    internal const uint ShellProcessId = 0x40_0010;
    internal const uint ShellThreadId = 0x40_0012;
    private uint _nextForeignId = 0x40_0100;

    private nint _nextHandle = 0x1_0010;
    private readonly Dictionary<nint, HostWindow> _windows = [];

    /// <summary>The desktop window (class #32769), parent of every top-level window.</summary>
    internal readonly HostWindow Root;

    /// <summary>The parent of message-only windows (HWND_MESSAGE).</summary>
    internal readonly HostWindow MessageRoot;

    internal readonly HostWindow Progman;
    internal readonly HostWindow IconHost;
    internal readonly HostWindow IconList;
    internal HostWindow? WallpaperWorker;

    internal HostWindow? Foreground;
    internal HostWindow? Capture;

    [ThreadStatic] private static (uint ProcessId, uint ThreadId)? _actingAs;

    /// <summary>How long the input stream waits for one low-level hook's verdict before passing the input on.</summary>
    public TimeSpan LowLevelHooksTimeout { get; set; } = TimeSpan.FromMilliseconds(1000);

    private DesktopHost()
    {
        var first = new VirtualDesktopState(Guid.NewGuid(), "Desktop 1");
        _desktops.Add(first);
        _currentDesktop = first.Id;
        _monitors.Add(NewMonitor(new RECT(0, 0, 1920, 1080)));
        _background = new COLORREF(0, 99, 177);

        Root = new HostWindow(NextHandle(), "#32769", "", SystemProcessId, SystemThreadId) { Style = Ws.Popup | Ws.Visible };
        _windows[Root.Handle] = Root;
        MessageRoot = new HostWindow(HWND.HWND_MESSAGE.DangerousGetHandle(), "Message", "", SystemProcessId, SystemThreadId);

        Progman = NewShellWindow(Root, "Progman", "Program Manager", Ws.Popup | Ws.Visible, Ws.ExToolWindow | Ws.ExNoRedirectionBitmap);
        Progman.PinnedToBottom = true;
        IconHost = NewShellWindow(Progman, "SHELLDLL_DefView", "", Ws.Child | Ws.Visible, 0);
        IconList = NewShellWindow(IconHost, "SysListView32", "FolderView", Ws.Child | Ws.Visible, 0);
        LayOutShellLocked();
        Foreground = Progman;

        StdinDevice.StartIfRedirected(this);
    }

    internal nint NextHandle()
    {
        var handle = _nextHandle;
        _nextHandle += 4;
        return handle;
    }

    internal (uint ProcessId, uint ThreadId) NewForeignApp()
    {
        var pid = _nextForeignId;
        _nextForeignId += 4;
        return (pid, pid + 2);
    }

    private HostWindow NewShellWindow(HostWindow parent, string className, string title, uint style, uint exStyle)
    {
        var window = new HostWindow(NextHandle(), className, title, ShellProcessId, ShellThreadId) { Style = style, ExStyle = exStyle, Parent = parent };
        _windows[window.Handle] = window;
        parent.Children.Add(window);
        return window;
    }

    /// <summary>The window behind a handle, or null (destroyed, never made, or a handle from elsewhere).</summary>
    internal HostWindow? Find(nint handle) => handle != 0 && _windows.TryGetValue(handle, out var window) ? window : null;

    internal HostWindow? Find(HWND handle) => Find(handle.DangerousGetHandle());

    /// <summary>Looks the window up under the lock; an unknown handle sets ERROR_INVALID_WINDOW_HANDLE.</summary>
    internal HostWindow? FindOrFail(HWND handle)
    {
        var window = Find(handle);
        if (window is null) Err.Set(Err.InvalidWindowHandle);
        return window;
    }

    internal bool IsOwn(HostWindow window) => window.ProcessId == OwnProcessId;

    internal bool IsShell(HostWindow window) => window.ProcessId is ShellProcessId or SystemProcessId;

    internal bool IsTopLevel(HostWindow window) => window.Parent == Root;

    internal HostWindow TopLevelOf(HostWindow window)
    {
        var current = window;
        while (current.Parent is { } parent && parent != Root && parent != MessageRoot) current = parent;
        return current;
    }

    internal static bool IsAncestor(HostWindow ancestor, HostWindow window)
    {
        for (var current = window.Parent; current is not null; current = current.Parent)
            if (current == ancestor) return true;
        return false;
    }

    /// <summary>The window's rectangle in screen coordinates.</summary>
    internal RECT ScreenRectOf(HostWindow window)
    {
        var rect = window.Rect;
        for (var parent = window.Parent; parent is not null && parent != Root && parent != MessageRoot; parent = parent.Parent)
            rect = Offset(rect, parent.Rect.left, parent.Rect.top);
        return rect;
    }

    internal static RECT Offset(RECT rect, int dx, int dy) => new(rect.left + dx, rect.top + dy, rect.right + dx, rect.bottom + dy);

    internal static bool Contains(RECT rect, int x, int y) => x >= rect.left && x < rect.right && y >= rect.top && y < rect.bottom;

    /// <summary>WS_VISIBLE on the window and every ancestor (what IsWindowVisible reports).</summary>
    internal bool IsVisible(HostWindow window)
    {
        for (var current = window; current is not null && current != Root && current != MessageRoot; current = current.Parent)
            if (!current.Has(Ws.Visible)) return false;
        return true;
    }

    /// <summary>Whether the user can see the window at all: visible and not cloaked.</summary>
    internal bool IsSeen(HostWindow window) => IsVisible(window) && CloakFlagsOf(window) == 0;

    /// <summary>The (process, thread) that user-visible changes are attributed to: this thread, unless the host acts for another app.</summary>
    internal (uint ProcessId, uint ThreadId) Origin() => _actingAs ?? (OwnProcessId, Kernel32.GetCurrentThreadId());

    /// <summary>Attributes the changes made until disposal to another process's thread (an app, the shell).</summary>
    internal static IDisposable ActAs(uint processId, uint threadId)
    {
        var previous = _actingAs;
        _actingAs = (processId, threadId);
        return new Restore(() => _actingAs = previous);
    }

    private sealed class Restore(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }

    internal static string Describe(HostWindow window) => $"\"{window.Title}\" [{window.ClassName} 0x{(long)window.Handle:X}]";

    internal static string Describe(RECT rect) => $"{rect.left},{rect.top} {rect.Width}x{rect.Height}";
}
