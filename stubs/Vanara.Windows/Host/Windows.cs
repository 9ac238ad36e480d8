// Stand-in for the user32 window manager: window classes, creation and destruction, z-order,
// placement, show state, styles, parenting, lookups and hit-testing over the in-memory desktop.
using Vanara.PInvoke;

namespace Vanara.Windows.Host;

public sealed partial class DesktopHost
{
    private sealed record WindowClass(string Name, User32.WindowProc? Procedure, ushort Atom);

    private readonly Dictionary<string, WindowClass> _classes = new(StringComparer.OrdinalIgnoreCase)
    {
        // The system class the tree creates windows of; its procedure is DefWindowProc.
        ["STATIC"] = new WindowClass("Static", null, 0xC019),
    };

    private ushort _nextAtom = 0xC100;
    private int _cascade;
    private const int UseDefault = unchecked((int)0x8000_0000);

    internal ushort RegisterClass(string? name, User32.WindowProc? procedure)
    {
        lock (Sync)
        {
            if (string.IsNullOrEmpty(name) || procedure is null)
            {
                Err.Set(Err.InvalidParameter);
                return 0;
            }
            if (_classes.ContainsKey(name))
            {
                Err.Set(Err.ClassAlreadyExists);
                return 0;
            }
            var atom = _nextAtom++;
            _classes[name] = new WindowClass(name, procedure, atom);
            return atom;
        }
    }

    internal nint CreateWindow(uint exStyle, string? className, string? title, uint style, int x, int y, int width, int height, nint parentHandle)
    {
        lock (Sync)
        {
            if (className is null || !_classes.TryGetValue(className, out var windowClass))
            {
                Err.Set(Err.CannotFindWindowClass);
                return 0;
            }
            HostWindow parent = Root;
            HostWindow? owner = null;
            if (parentHandle == HWND.HWND_MESSAGE.DangerousGetHandle())
                parent = MessageRoot;
            else if (parentHandle != 0)
            {
                var given = Find(parentHandle);
                if (given is null)
                {
                    Err.Set(Err.InvalidWindowHandle);
                    return 0;
                }
                if ((style & Ws.Child) != 0) parent = given;
                else owner = TopLevelOf(given);
            }
            else if ((style & Ws.Child) != 0)
            {
                Err.Set(1406); // ERROR_TLW_WITH_WSCHILD
                return 0;
            }

            var queue = CurrentQueueLocked();
            var window = new HostWindow(NextHandle(), windowClass.Name, title ?? "", OwnProcessId, queue.ThreadId)
            {
                Style = style & ~(Ws.Minimize | Ws.Maximize),
                ExStyle = exStyle,
                Parent = parent,
                Owner = owner,
                Procedure = windowClass.Procedure,
                MessageOnly = parent == MessageRoot,
                DesktopId = owner?.DesktopId ?? _currentDesktop,
            };
            if (parent == Root && x == UseDefault)
            {
                var work = _monitors[0].Work;
                _cascade = (_cascade + 1) % 10;
                x = work.left + 26 * _cascade;
                y = work.top + 26 * _cascade;
            }
            if (parent == Root && width == UseDefault)
            {
                width = _monitors[0].Work.Width / 2;
                height = _monitors[0].Work.Height / 2;
            }
            window.Rect = new RECT(x, y, x + Math.Max(0, width), y + Math.Max(0, height));
            window.NormalRect = window.Rect;
            _windows[window.Handle] = window;
            parent.Children.Insert(TopIndexFor(window, parent), window);

            RaiseLocked(User32.EventConstant.EVENT_OBJECT_CREATE, window);
            if (window.Has(Ws.Visible))
            {
                RaiseLocked(User32.EventConstant.EVENT_OBJECT_SHOW, window);
                if (IsTopLevel(window) && IsSeen(window))
                    DesktopLog.Write($"window shown: {Describe(window)} at {Describe(window.Rect)}");
                if (IsTopLevel(window) && !window.HasEx(Ws.ExNoActivate))
                    ActivateLocked(window, raise: false);
            }
            return window.Handle;
        }
    }

    internal bool DestroyWindow(nint handle)
    {
        List<HostWindow> doomed;
        lock (Sync)
        {
            var window = Find(handle);
            if (window is null || window == Root)
            {
                Err.Set(Err.InvalidWindowHandle);
                return false;
            }
            if (!IsOwn(window) || window.ThreadId != Kernel32.GetCurrentThreadId())
            {
                Err.Set(Err.AccessDenied);
                return false;
            }
            doomed = DoomedBy(window);
        }
        // WM_DESTROY goes to each window while it still exists, owned windows first, parents before children.
        foreach (var window in doomed)
            if (!window.Destroyed && IsOwn(window))
                CallProcedure(window, Wm.Destroy, 0, 0);
        lock (Sync) RemoveLocked(doomed);
        return true;
    }

    /// <summary>The windows that go with <paramref name="window"/>: its owned windows, then it and its descendants.</summary>
    private List<HostWindow> DoomedBy(HostWindow window)
    {
        List<HostWindow> doomed = [];
        foreach (var owned in Root.Children.Where(it => it.Owner == window).ToArray())
            doomed.AddRange(DoomedBy(owned));
        doomed.Add(window);
        doomed.AddRange(Descendants(window));
        return doomed;
    }

    /// <summary>Takes windows off the desktop, raising hide/destroy events and handing activation on.</summary>
    internal void RemoveLocked(IReadOnlyList<HostWindow> doomed)
    {
        var lostForeground = false;
        foreach (var window in doomed)
        {
            if (window.Destroyed) continue;
            var seen = IsTopLevel(window) && IsSeen(window) && !IsShell(window);
            if (window.Has(Ws.Visible)) RaiseLocked(User32.EventConstant.EVENT_OBJECT_HIDE, window);
            RaiseLocked(User32.EventConstant.EVENT_OBJECT_DESTROY, window);
            window.Destroyed = true;
            window.Parent?.Children.Remove(window);
            _windows.Remove(window.Handle);
            if (Foreground == window)
            {
                Foreground = null;
                lostForeground = true;
            }
            if (Capture == window) Capture = null;
            foreach (var queue in _queues.Values)
            {
                if (queue.Active == window) queue.Active = null;
                if (queue.Focus == window) queue.Focus = null;
            }
            if (seen) DesktopLog.Write($"window closed: {Describe(window)}");
        }
        if (lostForeground) ActivateNextLocked();
    }

    internal static IEnumerable<HostWindow> Descendants(HostWindow window)
    {
        foreach (var child in window.Children.ToArray())
        {
            yield return child;
            foreach (var grandChild in Descendants(child)) yield return grandChild;
        }
    }

    // ---------------------------------------------------------------- show state and placement

    private readonly record struct WindowSnapshot(bool Visible, bool Seen, RECT Rect, bool Minimized, bool Maximized);

    private WindowSnapshot Snapshot(HostWindow window) =>
        new(window.Has(Ws.Visible), IsSeen(window), window.Rect, window.IsMinimized, window.IsMaximized);

    /// <summary>Raises the events for what changed since <paramref name="before"/> and writes the user-visible changes.</summary>
    private void ReportChangesLocked(HostWindow window, WindowSnapshot before)
    {
        var now = Snapshot(window);
        if (before.Visible != now.Visible)
            RaiseLocked(now.Visible ? User32.EventConstant.EVENT_OBJECT_SHOW : User32.EventConstant.EVENT_OBJECT_HIDE, window);
        if (!before.Rect.Equals(now.Rect))
            RaiseLocked(User32.EventConstant.EVENT_OBJECT_LOCATIONCHANGE, window);
        if (!IsTopLevel(window)) return;

        if (!before.Seen && now.Seen)
            DesktopLog.Write($"window shown: {Describe(window)} at {Describe(window.Rect)}{StateSuffix(window)}");
        else if (before.Seen && !now.Seen)
            DesktopLog.Write($"window hidden: {Describe(window)}");
        else if (now.Seen)
        {
            if (!before.Minimized && now.Minimized)
                DesktopLog.Write($"window minimized: {Describe(window)}");
            else if (!before.Maximized && now.Maximized)
                DesktopLog.Write($"window maximized: {Describe(window)} to {Describe(window.Rect)}");
            else if ((before.Minimized || before.Maximized) && !now.Minimized && !now.Maximized)
                DesktopLog.Write($"window restored: {Describe(window)} to {Describe(window.Rect)}");
            else if (!before.Rect.Equals(now.Rect))
                DesktopLog.Write($"window moved: {Describe(window)} to {Describe(window.Rect)}");
        }
        if (before.Visible && !now.Visible && Foreground == window) ActivateNextLocked();
    }

    private static string StateSuffix(HostWindow window) =>
        window.IsMinimized ? " (minimized)" : window.IsMaximized ? " (maximized)" : "";

    private static readonly RECT MinimizedRect = new(-32000, -32000, -32000 + 160, -32000 + 28);

    private void MinimizeLocked(HostWindow window)
    {
        if (window.IsMinimized) return;
        window.RestoreToMaximized = window.IsMaximized;
        if (!window.IsMaximized && !window.Arranged) window.NormalRect = window.Rect;
        window.Arranged = false;
        window.Style = (window.Style | Ws.Minimize) & ~Ws.Maximize;
        window.Rect = IsTopLevel(window) ? MinimizedRect : window.Rect;
        RaiseLocked(User32.EventConstant.EVENT_SYSTEM_MINIMIZESTART, window);
    }

    private void MaximizeLocked(HostWindow window)
    {
        if (window.IsMinimized) RaiseLocked(User32.EventConstant.EVENT_SYSTEM_MINIMIZEEND, window);
        else if (!window.IsMaximized && !window.Arranged) window.NormalRect = window.Rect;
        window.Arranged = false;
        window.Style = (window.Style | Ws.Maximize) & ~Ws.Minimize;
        window.Rect = IsTopLevel(window)
            ? MonitorNearest(window.NormalRect).Work
            : new RECT(0, 0, window.Parent!.Rect.Width, window.Parent.Rect.Height);
    }

    private void NormalizeLocked(HostWindow window)
    {
        if (window.IsMinimized) RaiseLocked(User32.EventConstant.EVENT_SYSTEM_MINIMIZEEND, window);
        window.Style &= ~(Ws.Minimize | Ws.Maximize);
        window.Arranged = false;
        window.Rect = window.NormalRect;
    }

    internal bool ShowWindow(HWND handle, ShowWindowCommand command)
    {
        lock (Sync)
        {
            var window = FindOrFail(handle);
            if (window is null) return false;
            var wasVisible = window.Has(Ws.Visible);
            var before = Snapshot(window);
            var activate = false;
            var yieldForeground = false;
            switch (command)
            {
                case ShowWindowCommand.SW_HIDE:
                    window.Style &= ~Ws.Visible;
                    break;
                case ShowWindowCommand.SW_SHOWMINIMIZED:
                    MinimizeLocked(window);
                    window.Style |= Ws.Visible;
                    yieldForeground = true;
                    break;
                case ShowWindowCommand.SW_MAXIMIZE:
                    MaximizeLocked(window);
                    window.Style |= Ws.Visible;
                    activate = true;
                    break;
                case ShowWindowCommand.SW_MINIMIZE:
                case ShowWindowCommand.SW_SHOWMINNOACTIVE:
                case ShowWindowCommand.SW_FORCEMINIMIZE:
                    MinimizeLocked(window);
                    if (command != ShowWindowCommand.SW_FORCEMINIMIZE) window.Style |= Ws.Visible;
                    yieldForeground = true;
                    break;
                case ShowWindowCommand.SW_SHOW:
                    window.Style |= Ws.Visible;
                    activate = true;
                    break;
                case ShowWindowCommand.SW_SHOWNA:
                    window.Style |= Ws.Visible;
                    break;
                case ShowWindowCommand.SW_RESTORE when window.IsMinimized && window.RestoreToMaximized:
                    MaximizeLocked(window);
                    window.Style |= Ws.Visible;
                    activate = true;
                    break;
                case ShowWindowCommand.SW_SHOWNOACTIVATE:
                    NormalizeLocked(window);
                    window.Style |= Ws.Visible;
                    break;
                default: // SW_SHOWNORMAL, SW_RESTORE, SW_SHOWDEFAULT
                    NormalizeLocked(window);
                    window.Style |= Ws.Visible;
                    activate = true;
                    break;
            }
            ReportChangesLocked(window, before);
            if (IsTopLevel(window))
            {
                if (activate && !window.HasEx(Ws.ExNoActivate)) ActivateLocked(window, raise: true);
                else if (yieldForeground && Foreground == window) ActivateNextLocked(except: window);
            }
            return wasVisible;
        }
    }

    internal bool SetWindowPos(HWND handle, HWND insertAfter, int x, int y, int cx, int cy, uint flags)
    {
        const uint NoSize = 0x1, NoMove = 0x2, NoZOrder = 0x4, NoActivate = 0x10, ShowWindow = 0x40, HideWindow = 0x80;
        lock (Sync)
        {
            var window = FindOrFail(handle);
            if (window is null || window == Root) return false;
            var before = Snapshot(window);
            if ((flags & NoZOrder) == 0 && !RestackLocked(window, insertAfter.DangerousGetHandle())) return false;
            if ((flags & (NoMove | NoSize)) != (NoMove | NoSize))
            {
                var rect = window.Rect;
                if ((flags & NoMove) == 0) rect = new RECT(x, y, x + rect.Width, y + rect.Height);
                if ((flags & NoSize) == 0) rect = new RECT(rect.left, rect.top, rect.left + Math.Max(0, cx), rect.top + Math.Max(0, cy));
                window.Rect = rect;
                window.Arranged = false;
                if (!window.IsMinimized && !window.IsMaximized) window.NormalRect = rect;
            }
            if ((flags & ShowWindow) != 0) window.Style |= Ws.Visible;
            if ((flags & HideWindow) != 0) window.Style &= ~Ws.Visible;
            ReportChangesLocked(window, before);
            if ((flags & NoActivate) == 0 && IsTopLevel(window) && window.Has(Ws.Visible) && !window.HasEx(Ws.ExNoActivate))
                ActivateLocked(window, raise: false);
            return true;
        }
    }

    internal bool GetPlacement(HWND handle, out ShowWindowCommand showCommand, out RECT normal)
    {
        lock (Sync)
        {
            showCommand = ShowWindowCommand.SW_SHOWNORMAL;
            normal = default;
            var window = FindOrFail(handle);
            if (window is null) return false;
            showCommand = window.IsMinimized ? ShowWindowCommand.SW_SHOWMINIMIZED
                : window.IsMaximized ? ShowWindowCommand.SW_SHOWMAXIMIZED
                : ShowWindowCommand.SW_SHOWNORMAL;
            normal = window.IsMinimized || window.IsMaximized || window.Arranged ? window.NormalRect : window.Rect;
            if (UsesWorkspaceCoordinates(window))
            {
                var work = _monitors[0].Work;
                normal = Offset(normal, -work.left, -work.top);
            }
            return true;
        }
    }

    internal bool SetPlacement(HWND handle, ShowWindowCommand showCommand, RECT normal)
    {
        lock (Sync)
        {
            var window = FindOrFail(handle);
            if (window is null) return false;
            if (UsesWorkspaceCoordinates(window))
            {
                var work = _monitors[0].Work;
                normal = Offset(normal, work.left, work.top);
            }
            var before = Snapshot(window);
            window.NormalRect = normal;
            window.Arranged = false;
            var activate = false;
            switch (showCommand)
            {
                case ShowWindowCommand.SW_HIDE:
                    window.Style &= ~Ws.Visible;
                    if (!window.IsMinimized && !window.IsMaximized) window.Rect = normal;
                    break;
                case ShowWindowCommand.SW_SHOWMINIMIZED:
                case ShowWindowCommand.SW_MINIMIZE:
                case ShowWindowCommand.SW_SHOWMINNOACTIVE:
                case ShowWindowCommand.SW_FORCEMINIMIZE:
                    MinimizeLocked(window);
                    window.NormalRect = normal;
                    window.Style |= Ws.Visible;
                    break;
                case ShowWindowCommand.SW_MAXIMIZE:
                    MaximizeLocked(window);
                    window.Style |= Ws.Visible;
                    activate = true;
                    break;
                default:
                    NormalizeLocked(window);
                    window.Style |= Ws.Visible;
                    activate = showCommand is not (ShowWindowCommand.SW_SHOWNOACTIVATE or ShowWindowCommand.SW_SHOWNA);
                    break;
            }
            ReportChangesLocked(window, before);
            if (activate && IsTopLevel(window) && !window.HasEx(Ws.ExNoActivate)) ActivateLocked(window, raise: true);
            if (window.IsMinimized && Foreground == window) ActivateNextLocked(except: window);
            return true;
        }
    }

    /// <summary>WINDOWPLACEMENT's normal rectangle is relative to the primary work area for top-level non-tool windows.</summary>
    private bool UsesWorkspaceCoordinates(HostWindow window) => IsTopLevel(window) && !window.HasEx(Ws.ExToolWindow);

    // ---------------------------------------------------------------- z-order

    /// <summary>Where a window goes when raised: top of its band (topmost or normal) among its siblings.</summary>
    private int TopIndexFor(HostWindow window, HostWindow parent) =>
        parent == Root && !window.IsTopmost ? Math.Min(FirstNonTopmostIndex(parent.Children), BottomLimit(window, parent.Children)) : 0;

    private static int FirstNonTopmostIndex(List<HostWindow> siblings)
    {
        var index = siblings.FindIndex(it => !it.IsTopmost);
        return index < 0 ? siblings.Count : index;
    }

    private static int BottomLimit(HostWindow window, List<HostWindow> siblings)
    {
        if (window.PinnedToBottom) return siblings.Count;
        var index = siblings.FindIndex(it => it.PinnedToBottom);
        return index < 0 ? siblings.Count : index;
    }

    /// <summary>Applies SetWindowPos's insert-after handle; false when it names no sibling.</summary>
    private bool RestackLocked(HostWindow window, nint insertAfter)
    {
        var parent = window.Parent;
        if (parent is null) return true;
        var siblings = parent.Children;
        var topLevel = parent == Root;
        var before = siblings.ToArray();
        siblings.Remove(window);
        int index;
        switch (insertAfter)
        {
            case 0: // HWND_TOP
                index = topLevel && !window.IsTopmost ? FirstNonTopmostIndex(siblings) : 0;
                break;
            case 1: // HWND_BOTTOM
                if (topLevel) window.ExStyle &= ~Ws.ExTopmost;
                index = siblings.Count;
                break;
            case -1: // HWND_TOPMOST
                if (topLevel) window.ExStyle |= Ws.ExTopmost;
                index = 0;
                break;
            case -2: // HWND_NOTOPMOST: only a topmost window moves, to the top of the normal band
                if (topLevel && window.IsTopmost)
                {
                    window.ExStyle &= ~Ws.ExTopmost;
                    index = FirstNonTopmostIndex(siblings);
                }
                else index = Array.IndexOf(before, window);
                break;
            default:
                var anchor = Find(insertAfter);
                if (anchor is null || anchor.Parent != parent)
                {
                    siblings.Insert(Array.IndexOf(before, window), window);
                    Err.Set(Err.InvalidWindowHandle);
                    return false;
                }
                if (anchor == window)
                {
                    index = Array.IndexOf(before, window);
                    break;
                }
                index = siblings.IndexOf(anchor) + 1;
                if (topLevel && window.IsTopmost && !anchor.IsTopmost) window.ExStyle &= ~Ws.ExTopmost;
                if (topLevel && !window.IsTopmost && anchor.IsTopmost) index = FirstNonTopmostIndex(siblings);
                break;
        }
        siblings.Insert(Math.Min(index, BottomLimit(window, siblings)), window);
        if (!before.SequenceEqual(siblings))
            RaiseLocked(User32.EventConstant.EVENT_OBJECT_REORDER, parent, User32.ObjectIdentifier.OBJID_CLIENT);
        return true;
    }

    /// <summary>Raises a top-level window to the top of its band.</summary>
    private void BringToTopLocked(HostWindow window)
    {
        if (window.PinnedToBottom || window.Parent is null) return;
        RestackLocked(window, 0);
    }

    // ---------------------------------------------------------------- styles, parents, relatives

    internal int GetLong(HWND handle, int index)
    {
        lock (Sync)
        {
            var window = FindOrFail(handle);
            if (window is null) return 0;
            switch (index)
            {
                case -16: return unchecked((int)window.Style);
                case -20: return unchecked((int)window.ExStyle);
                default:
                    Err.Set(Err.InvalidIndex);
                    return 0;
            }
        }
    }

    internal int SetLong(HWND handle, int index, int value)
    {
        lock (Sync)
        {
            var window = FindOrFail(handle);
            if (window is null) return 0;
            var before = Snapshot(window);
            int previous;
            switch (index)
            {
                case -16:
                    previous = unchecked((int)window.Style);
                    window.Style = unchecked((uint)value);
                    break;
                case -20:
                    previous = unchecked((int)window.ExStyle);
                    // Topmost is a z-order state: only SetWindowPos changes it.
                    window.ExStyle = (unchecked((uint)value) & ~Ws.ExTopmost) | (window.ExStyle & Ws.ExTopmost);
                    if (!window.HasEx(Ws.ExLayered)) window.LayeredAlphaSet = false;
                    break;
                default:
                    Err.Set(Err.InvalidIndex);
                    return 0;
            }
            ReportChangesLocked(window, before);
            return previous;
        }
    }

    internal bool SetLayered(HWND handle, byte alpha, uint flags)
    {
        lock (Sync)
        {
            var window = FindOrFail(handle);
            if (window is null) return false;
            if (!window.HasEx(Ws.ExLayered))
            {
                Err.Set(Err.InvalidParameter);
                return false;
            }
            if ((flags & 0x2) != 0)
            {
                window.LayeredAlphaSet = true;
                window.LayeredAlpha = alpha;
            }
            return true;
        }
    }

    internal bool SetProp(HWND handle, string? name, nint value)
    {
        lock (Sync)
        {
            var window = FindOrFail(handle);
            if (window is null) return false;
            if (string.IsNullOrEmpty(name))
            {
                Err.Set(Err.InvalidParameter);
                return false;
            }
            window.Props[name] = value;
            return true;
        }
    }

    internal nint SetParent(HWND childHandle, HWND parentHandle)
    {
        lock (Sync)
        {
            var window = FindOrFail(childHandle);
            if (window is null || window == Root) return 0;
            var newParent = parentHandle.IsNull ? Root : FindOrFail(parentHandle);
            if (newParent is null) return 0;
            if (newParent == window || IsAncestor(window, newParent))
            {
                Err.Set(Err.InvalidParameter);
                return 0;
            }
            var oldParent = window.Parent!;
            var wasSeenTopLevel = IsTopLevel(window) && IsSeen(window);
            oldParent.Children.Remove(window);
            window.Parent = newParent;
            newParent.Children.Insert(TopIndexFor(window, newParent), window);
            if (newParent == Root) window.DesktopId = _currentDesktop;
            RaiseLocked(User32.EventConstant.EVENT_OBJECT_REORDER, oldParent, User32.ObjectIdentifier.OBJID_CLIENT);
            RaiseLocked(User32.EventConstant.EVENT_OBJECT_REORDER, newParent, User32.ObjectIdentifier.OBJID_CLIENT);
            if (wasSeenTopLevel && newParent != Root)
                DesktopLog.Write($"window placed inside another: {Describe(window)} -> {Describe(newParent)}");
            else if (newParent == Root && oldParent != Root && IsSeen(window))
                DesktopLog.Write($"window shown: {Describe(window)} at {Describe(window.Rect)}");
            if (Foreground == window && newParent != Root) ActivateNextLocked(except: window);
            return oldParent.Handle;
        }
    }

    /// <summary>GetParent: the parent of a child window, the owner of a popup, else nothing.</summary>
    internal nint GetParent(HWND handle)
    {
        lock (Sync)
        {
            var window = FindOrFail(handle);
            if (window is null) return 0;
            if (window.Has(Ws.Child)) return window.Parent is { } parent && parent != Root && parent != MessageRoot ? parent.Handle : 0;
            return window.Has(Ws.Popup) && window.Owner is { } owner ? owner.Handle : 0;
        }
    }

    internal nint GetAncestor(HWND handle, uint flags)
    {
        lock (Sync)
        {
            var window = FindOrFail(handle);
            if (window is null || window == Root) return 0;
            switch (flags)
            {
                case 1: // GA_PARENT
                    return window.Parent?.Handle ?? 0;
                case 2: // GA_ROOT
                    return TopLevelOf(window).Handle;
                case 3: // GA_ROOTOWNER
                    var top = TopLevelOf(window);
                    while (top.Owner is { } owner) top = owner;
                    return top.Handle;
                default:
                    Err.Set(Err.InvalidParameter);
                    return 0;
            }
        }
    }

    internal nint GetRelative(HWND handle, uint command)
    {
        lock (Sync)
        {
            var window = FindOrFail(handle);
            if (window is null) return 0;
            var siblings = window.Parent?.Children ?? [window];
            var index = siblings.IndexOf(window);
            return command switch
            {
                0 => siblings[0].Handle, // GW_HWNDFIRST
                1 => siblings[^1].Handle, // GW_HWNDLAST
                2 => index + 1 < siblings.Count ? siblings[index + 1].Handle : 0, // GW_HWNDNEXT
                3 => index > 0 ? siblings[index - 1].Handle : 0, // GW_HWNDPREV
                4 => window.Owner?.Handle ?? 0, // GW_OWNER
                5 => window.Children.Count > 0 ? window.Children[0].Handle : 0, // GW_CHILD
                _ => 0,
            };
        }
    }

    internal HWND[] TopLevelHandles()
    {
        lock (Sync) return [.. Root.Children.Select(it => it.Hwnd)];
    }

    internal HWND[]? DescendantHandles(HWND parentHandle)
    {
        lock (Sync)
        {
            var parent = parentHandle.IsNull ? Root : FindOrFail(parentHandle);
            return parent is null ? null : [.. Descendants(parent).Select(it => it.Hwnd)];
        }
    }

    internal nint FindChild(HWND parentHandle, HWND childAfterHandle, string? className, string? title)
    {
        lock (Sync)
        {
            var parent = parentHandle.IsNull ? Root
                : parentHandle == HWND.HWND_MESSAGE ? MessageRoot
                : FindOrFail(parentHandle);
            if (parent is null) return 0;
            var start = 0;
            if (!childAfterHandle.IsNull)
            {
                var after = Find(childAfterHandle);
                if (after is null || after.Parent != parent)
                {
                    Err.Set(Err.InvalidWindowHandle);
                    return 0;
                }
                start = parent.Children.IndexOf(after) + 1;
            }
            for (var index = start; index < parent.Children.Count; index++)
            {
                var candidate = parent.Children[index];
                if ((className is null || string.Equals(candidate.ClassName, className, StringComparison.OrdinalIgnoreCase)) &&
                    (title is null || string.Equals(candidate.Title, title, StringComparison.OrdinalIgnoreCase)))
                    return candidate.Handle;
            }
            Err.Set(2); // ERROR_FILE_NOT_FOUND
            return 0;
        }
    }

    /// <summary>The deepest visible, uncloaked, hit-testable window at a screen point.</summary>
    internal HostWindow? HitTestLocked(int x, int y)
    {
        foreach (var window in Root.Children)
        {
            if (!HitTestable(window, x, y) || CloakFlagsOf(window) != 0) continue;
            var deepest = window;
            for (var descended = true; descended;)
            {
                descended = false;
                foreach (var child in deepest.Children)
                {
                    if (!HitTestable(child, x, y)) continue;
                    deepest = child;
                    descended = true;
                    break;
                }
            }
            return deepest;
        }
        return null;
    }

    private bool HitTestable(HostWindow window, int x, int y) =>
        window.Has(Ws.Visible) && !window.IsMinimized && !window.HasEx(Ws.ExTransparent) && Contains(ScreenRectOf(window), x, y);

    internal static void RunAll(List<Action> actions)
    {
        foreach (var action in actions) action();
    }
}
