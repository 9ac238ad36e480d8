// Stand-in for user32's activation model: the foreground window, each thread's active and focus
// windows, and mouse capture.
using Vanara.PInvoke;

namespace Vanara.Windows.Host;

public sealed partial class DesktopHost
{
    /// <summary>Makes a top-level window the foreground window (and its thread's active window).</summary>
    internal void ActivateLocked(HostWindow window, bool raise)
    {
        var top = TopLevelOf(window);
        if (top.Destroyed || top == Root) return;
        if (raise) BringToTopLocked(top);
        if (_queues.TryGetValue(top.ThreadId, out var queue) && IsOwn(top))
        {
            queue.Active = top;
            if (queue.Focus is null || queue.Focus.Destroyed || TopLevelOf(queue.Focus) != top) queue.Focus = top;
        }
        if (Foreground == top) return;
        Foreground = top;
        RaiseLocked(User32.EventConstant.EVENT_SYSTEM_FOREGROUND, top);
        if (!top.PinnedToBottom && IsSeen(top)) DesktopLog.Write($"window activated: {Describe(top)}");
    }

    /// <summary>Hands the foreground to the topmost window the user can activate, else the desktop.</summary>
    internal void ActivateNextLocked(HostWindow? except = null)
    {
        var next = Root.Children.FirstOrDefault(it =>
            it != except && !it.Destroyed && it.Has(Ws.Visible) && !it.IsMinimized && CloakFlagsOf(it) == 0 &&
            !it.HasEx(Ws.ExNoActivate) && !it.HasEx(Ws.ExToolWindow) && !IsShell(it));
        ActivateLocked(next ?? Progman, raise: false);
    }

    internal nint GetForeground()
    {
        lock (Sync) return Foreground?.Handle ?? 0;
    }

    internal bool SetForeground(HWND handle, bool restoreMinimized)
    {
        lock (Sync)
        {
            var window = FindOrFail(handle);
            if (window is null) return false;
            var top = TopLevelOf(window);
            if (restoreMinimized && top.IsMinimized)
            {
                var before = Snapshot(top);
                if (top.RestoreToMaximized) MaximizeLocked(top);
                else NormalizeLocked(top);
                ReportChangesLocked(top, before);
            }
            ActivateLocked(top, raise: true);
            return true;
        }
    }

    internal nint SetFocus(HWND handle)
    {
        lock (Sync)
        {
            var queue = CurrentQueueLocked();
            var previous = queue.Focus?.Handle ?? 0;
            if (handle.IsNull)
            {
                queue.Focus = null;
                return previous;
            }
            var window = FindOrFail(handle);
            if (window is null) return 0;
            if (window.ThreadId != queue.ThreadId)
            {
                Err.Set(Err.AccessDenied);
                return 0;
            }
            queue.Focus = window;
            var top = TopLevelOf(window);
            queue.Active = top;
            if (Foreground is null || Foreground.ThreadId == queue.ThreadId) ActivateLocked(top, raise: false);
            return previous;
        }
    }

    internal nint SetCapture(HWND handle)
    {
        HostWindow? previous;
        lock (Sync)
        {
            var window = FindOrFail(handle);
            if (window is null) return 0;
            if (window.ThreadId != Kernel32.GetCurrentThreadId())
            {
                Err.Set(Err.AccessDenied);
                return 0;
            }
            previous = Capture;
            Capture = window;
        }
        if (previous is not null && previous != Capture) Notify(previous, Wm.CaptureChanged, 0, handle.DangerousGetHandle());
        return previous?.Handle ?? 0;
    }

    internal bool ReleaseCapture()
    {
        HostWindow? released = null;
        lock (Sync)
        {
            if (Capture is not null && Capture.ThreadId == Kernel32.GetCurrentThreadId())
            {
                released = Capture;
                Capture = null;
            }
        }
        if (released is not null) Notify(released, Wm.CaptureChanged, 0, 0);
        return true;
    }

    /// <summary>GetGUIThreadInfo: the active and focus windows of a thread (0 = the foreground thread).</summary>
    internal bool GuiThreadInfo(uint threadId, out nint active, out nint focus)
    {
        lock (Sync)
        {
            active = focus = 0;
            if (threadId == 0)
            {
                if (Foreground is null) return true;
                threadId = Foreground.ThreadId;
            }
            if (_queues.TryGetValue(threadId, out var queue) && queue.IsAlive)
            {
                active = queue.Active?.Handle ?? 0;
                focus = queue.Focus?.Handle ?? 0;
                return true;
            }
            // Another app's thread: its one window is both active and focused while in the foreground.
            var window = _windows.Values.FirstOrDefault(it => it.ThreadId == threadId && IsTopLevel(it));
            if (window is null)
            {
                Err.Set(Err.InvalidParameter);
                return false;
            }
            if (Foreground?.ThreadId == threadId) active = focus = Foreground.Handle;
            return true;
        }
    }
}
