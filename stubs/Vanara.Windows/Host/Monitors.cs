// Stand-in for the display configuration and the shell windows laid over it: monitors and their work
// areas, the taskbars, Progman with its icon view (and the WorkerW Explorer makes on request), and the
// system metrics derived from them.
using Vanara.PInvoke;

namespace Vanara.Windows.Host;

/// <summary>A monitor of the desktop. <see cref="Number"/> is its 1-based place in the list (1 is the primary).</summary>
public sealed record HostMonitor(int Number, HMONITOR Handle, RECT Bounds, RECT WorkArea, bool IsPrimary, string DevicePath);

public sealed partial class DesktopHost
{
    private sealed class MonitorState(nint handle, int serial, RECT bounds)
    {
        internal readonly nint Handle = handle;
        internal readonly int Serial = serial;
        internal RECT Bounds = bounds;
        internal RECT Work = bounds;
        internal HostWindow? Taskbar;
        internal string Wallpaper = DefaultWallpaper;

        internal string DevicePath => $@"\\?\DISPLAY#QVR{Serial:D4}#5&quaviren&0&UID{Serial}#{{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}}";
    }

    private const int TaskbarHeight = 48;

    /// <summary>Every display of this desktop runs at 100 % scaling.</summary>
    private const uint MonitorDpi = 96;
    private const string DefaultWallpaper = @"C:\Windows\Web\Wallpaper\Windows\img0.jpg";
    private readonly List<MonitorState> _monitors = [];
    private int _nextMonitorSerial = 1;

    private MonitorState NewMonitor(RECT bounds)
    {
        var serial = _nextMonitorSerial++;
        return new MonitorState(0x6_5000 + serial * 2, serial, bounds) { Wallpaper = _monitors.Count > 0 ? _monitors[0].Wallpaper : DefaultWallpaper };
    }

    // ---------------------------------------------------------------- public API

    /// <summary>The monitors, primary first.</summary>
    public IReadOnlyList<HostMonitor> Monitors
    {
        get
        {
            lock (Sync) return MonitorsLocked();
        }
    }

    private List<HostMonitor> MonitorsLocked() =>
        [.. _monitors.Select((it, index) => new HostMonitor(index + 1, new HMONITOR(it.Handle), it.Bounds, it.Work, index == 0, it.DevicePath))];

    /// <summary>Connects a monitor (it gets its own taskbar) and broadcasts WM_DISPLAYCHANGE.</summary>
    public HostMonitor AddMonitor(RECT bounds)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0) throw new ArgumentException("A monitor needs a positive size.", nameof(bounds));
        lock (Sync)
        {
            using var _ = ActAs(SystemProcessId, SystemThreadId);
            _monitors.Add(NewMonitor(bounds));
            MonitorsChangedLocked();
        }
        BroadcastDisplayChange();
        lock (Sync) return MonitorsLocked()[^1];
    }

    /// <summary>Disconnects the monitor numbered <paramref name="number"/> (1 = primary; the next one becomes primary).</summary>
    public void RemoveMonitor(int number)
    {
        lock (Sync)
        {
            if (number < 1 || number > _monitors.Count) throw new ArgumentOutOfRangeException(nameof(number), $"There is no monitor {number}.");
            if (_monitors.Count == 1) throw new InvalidOperationException("The last monitor cannot be removed.");
            using var _ = ActAs(SystemProcessId, SystemThreadId);
            _monitors.RemoveAt(number - 1);
            MonitorsChangedLocked();
        }
        BroadcastDisplayChange();
    }

    private void MonitorsChangedLocked()
    {
        LayOutShellLocked();
        _cursor = ClampToMonitorsLocked(_cursor.X, _cursor.Y);
        foreach (var window in Root.Children.Where(it => !IsShell(it)).ToArray())
        {
            var before = Snapshot(window);
            if (window.IsMaximized)
                window.Rect = MonitorNearest(window.NormalRect).Work;
            else if (!window.IsMinimized && !_monitors.Any(it => Intersects(it.Bounds, window.Rect)))
            {
                // Windows left on no monitor come back onto the primary one.
                var work = _monitors[0].Work;
                window.Rect = Offset(window.Rect, work.left - window.Rect.left, work.top - window.Rect.top);
                window.NormalRect = window.Rect;
            }
            ReportChangesLocked(window, before);
        }
        DesktopLog.Write("monitors changed: " + string.Join("; ", MonitorsLocked().Select(it =>
            $"{it.Number}: {Describe(it.Bounds)}{(it.IsPrimary ? " primary" : "")} (work {Describe(it.WorkArea)})")));
    }

    private void BroadcastDisplayChange()
    {
        nint size;
        lock (Sync) size = Pack(_monitors[0].Bounds.Width, _monitors[0].Bounds.Height);
        Broadcast(Wm.DisplayChange, 32, size);
    }

    // ---------------------------------------------------------------- shell layout

    /// <summary>Places the taskbars, Progman and its children over the current monitors.</summary>
    private void LayOutShellLocked()
    {
        var taskbars = Root.Children.Where(it => IsShell(it) && it.ClassName is "Shell_TrayWnd" or "Shell_SecondaryTrayWnd").ToList();
        var kept = new HashSet<HostWindow>();
        for (var index = 0; index < _monitors.Count; index++)
        {
            var monitor = _monitors[index];
            var wanted = index == 0 ? "Shell_TrayWnd" : "Shell_SecondaryTrayWnd";
            var taskbar = index == 0
                ? taskbars.FirstOrDefault(it => it.ClassName == wanted)
                : monitor.Taskbar is { ClassName: "Shell_SecondaryTrayWnd" } own ? own : null;
            taskbar ??= NewTaskbarLocked(wanted);
            monitor.Taskbar = taskbar;
            kept.Add(taskbar);
            var bounds = monitor.Bounds;
            MoveShellWindowLocked(taskbar, new RECT(bounds.left, bounds.bottom - TaskbarHeight, bounds.right, bounds.bottom));
            monitor.Work = new RECT(bounds.left, bounds.top, bounds.right, bounds.bottom - TaskbarHeight);
        }
        var gone = taskbars.Where(it => !kept.Contains(it)).ToList();
        if (gone.Count > 0) RemoveLocked(gone);

        var screen = VirtualScreenLocked();
        Root.Rect = screen;
        MoveShellWindowLocked(Progman, screen);
        var inside = new RECT(0, 0, screen.Width, screen.Height);
        MoveShellWindowLocked(IconHost, inside);
        MoveShellWindowLocked(IconList, inside);
        if (WallpaperWorker is { Destroyed: false } worker) MoveShellWindowLocked(worker, inside);
    }

    private HostWindow NewTaskbarLocked(string className)
    {
        var taskbar = new HostWindow(NextHandle(), className, "", ShellProcessId, ShellThreadId)
        {
            Style = Ws.Popup | Ws.Visible,
            ExStyle = Ws.ExTopmost | Ws.ExToolWindow,
            Parent = Root,
        };
        _windows[taskbar.Handle] = taskbar;
        Root.Children.Insert(0, taskbar);
        using var _ = ActAs(ShellProcessId, ShellThreadId);
        RaiseLocked(User32.EventConstant.EVENT_OBJECT_CREATE, taskbar);
        RaiseLocked(User32.EventConstant.EVENT_OBJECT_SHOW, taskbar);
        return taskbar;
    }

    private void MoveShellWindowLocked(HostWindow window, RECT rect)
    {
        if (window.Rect.Equals(rect)) return;
        window.Rect = window.NormalRect = rect;
        using var _ = ActAs(window.ProcessId, window.ThreadId);
        RaiseLocked(User32.EventConstant.EVENT_OBJECT_LOCATIONCHANGE, window);
    }

    /// <summary>What Progman does with 0x052C: Explorer creates the wallpaper WorkerW behind the icon view, once.</summary>
    private void EnsureWallpaperWorkerLocked()
    {
        if (WallpaperWorker is { Destroyed: false }) return;
        var worker = new HostWindow(NextHandle(), "WorkerW", "", ShellProcessId, ShellThreadId)
        {
            Style = Ws.Child | Ws.Visible,
            Parent = Progman,
            Rect = new RECT(0, 0, Progman.Rect.Width, Progman.Rect.Height),
        };
        worker.NormalRect = worker.Rect;
        _windows[worker.Handle] = worker;
        Progman.Children.Add(worker);
        WallpaperWorker = worker;
        using var _ = ActAs(ShellProcessId, ShellThreadId);
        RaiseLocked(User32.EventConstant.EVENT_OBJECT_CREATE, worker);
        RaiseLocked(User32.EventConstant.EVENT_OBJECT_SHOW, worker);
        RaiseLocked(User32.EventConstant.EVENT_OBJECT_REORDER, Progman, User32.ObjectIdentifier.OBJID_CLIENT);
    }

    // ---------------------------------------------------------------- geometry

    internal RECT VirtualScreenLocked()
    {
        var first = _monitors[0].Bounds;
        int left = first.left, top = first.top, right = first.right, bottom = first.bottom;
        foreach (var monitor in _monitors)
        {
            left = Math.Min(left, monitor.Bounds.left);
            top = Math.Min(top, monitor.Bounds.top);
            right = Math.Max(right, monitor.Bounds.right);
            bottom = Math.Max(bottom, monitor.Bounds.bottom);
        }
        return new RECT(left, top, right, bottom);
    }

    private static bool Intersects(RECT a, RECT b) => a.left < b.right && b.left < a.right && a.top < b.bottom && b.top < a.bottom;

    /// <summary>The monitor a rectangle is mostly on (the nearest one when it is on none).</summary>
    private MonitorState MonitorNearest(RECT rect)
    {
        int centreX = rect.left + rect.Width / 2, centreY = rect.top + rect.Height / 2;
        return _monitors.OrderBy(it => DistanceSquared(it.Bounds, centreX, centreY)).First();
    }

    private static long DistanceSquared(RECT rect, int x, int y)
    {
        long dx = x < rect.left ? rect.left - x : x >= rect.right ? x - rect.right + 1 : 0;
        long dy = y < rect.top ? rect.top - y : y >= rect.bottom ? y - rect.bottom + 1 : 0;
        return dx * dx + dy * dy;
    }

    /// <summary>The cursor stays on a monitor: a point off every monitor moves to the nearest one.</summary>
    private POINT ClampToMonitorsLocked(int x, int y)
    {
        var monitor = _monitors.OrderBy(it => DistanceSquared(it.Bounds, x, y)).First().Bounds;
        return new POINT(Math.Clamp(x, monitor.left, monitor.right - 1), Math.Clamp(y, monitor.top, monitor.bottom - 1));
    }

    internal int SystemMetric(int index)
    {
        lock (Sync)
        {
            var primary = _monitors[0].Bounds;
            var screen = VirtualScreenLocked();
            return index switch
            {
                0 => primary.Width, // SM_CXSCREEN
                1 => primary.Height, // SM_CYSCREEN
                68 or 69 => 4, // SM_CXDRAG, SM_CYDRAG
                76 => screen.left, // SM_XVIRTUALSCREEN
                77 => screen.top,
                78 => screen.Width,
                79 => screen.Height,
                80 => _monitors.Count, // SM_CMONITORS
                0x1000 => 0, // SM_REMOTESESSION: the session is local
                _ => 0,
            };
        }
    }

    internal IReadOnlyList<HostMonitor> MonitorsForEnumeration() => Monitors;

    /// <summary>Whether the foreground window is an app window covering a whole monitor.</summary>
    internal bool ForegroundIsFullScreen()
    {
        lock (Sync)
        {
            if (Foreground is not { } window || IsShell(window) || !IsSeen(window) || window.IsMinimized) return false;
            var rect = ScreenRectOf(window);
            return _monitors.Any(it => rect.left <= it.Bounds.left && rect.top <= it.Bounds.top && rect.right >= it.Bounds.right && rect.bottom >= it.Bounds.bottom);
        }
    }

    /// <summary>SPI_GETWORKAREA: the primary monitor's work area.</summary>
    internal RECT PrimaryWorkArea()
    {
        lock (Sync) return _monitors[0].Work;
    }

    /// <summary>GetDpiForMonitor: the effective DPI of a monitor; false for a handle that names none.</summary>
    internal bool EffectiveDpi(nint handle, out uint dpi)
    {
        lock (Sync)
        {
            var known = _monitors.Any(it => it.Handle == handle);
            dpi = known ? MonitorDpi : 0;
            return known;
        }
    }

    internal bool MonitorInfo(nint handle, out RECT bounds, out RECT work, out bool primary)
    {
        lock (Sync)
        {
            var index = _monitors.FindIndex(it => it.Handle == handle);
            bounds = index < 0 ? default : _monitors[index].Bounds;
            work = index < 0 ? default : _monitors[index].Work;
            primary = index == 0;
            if (index < 0) Err.Set(Err.InvalidHandle);
            return index >= 0;
        }
    }
}
