// Stand-in for Vanara.PInvoke.User32's window functions (user32.dll): classes, creation, placement,
// z-order, styles, relatives, lookups and activation, answered by the in-memory desktop.
using System.Runtime.InteropServices;
using System.Text;

namespace Vanara.PInvoke;

public static partial class User32
{
    public static ushort RegisterClassEx(in WNDCLASSEX Arg1) => Host.RegisterClass(Arg1.lpszClassName, Arg1.lpfnWndProc);

    public static SafeHWND CreateWindowEx([Optional] WindowStylesEx dwExStyle, string lpClassName, [Optional] string? lpWindowName,
        [Optional] WindowStyles dwStyle, [Optional] int X, [Optional] int Y, [Optional] int nWidth, [Optional] int nHeight,
        [Optional] HWND hWndParent, [Optional] HMENU hMenu, [Optional] HINSTANCE hInstance, [Optional] IntPtr lpParam) =>
        new(Host.CreateWindow((uint)dwExStyle, lpClassName, lpWindowName, (uint)dwStyle, X, Y, nWidth, nHeight, hWndParent.DangerousGetHandle()));

    public static bool DestroyWindow(HWND hWnd) => Host.DestroyWindow(hWnd.DangerousGetHandle());

    public static bool ShowWindow(HWND hWnd, ShowWindowCommand nCmdShow) => Host.ShowWindow(hWnd, nCmdShow);

    public static bool SetWindowPos(HWND hWnd, [Optional] HWND hWndInsertAfter, int X, int Y, int cx, int cy, SetWindowPosFlags uFlags) =>
        Host.SetWindowPos(hWnd, hWndInsertAfter, X, Y, cx, cy, (uint)uFlags);

    public static bool GetWindowPlacement(HWND hWnd, ref WINDOWPLACEMENT lpwndpl)
    {
        if (!Host.GetPlacement(hWnd, out var showCommand, out var normal)) return false;
        lpwndpl.length = (uint)Marshal.SizeOf<WINDOWPLACEMENT>();
        lpwndpl.showCmd = showCommand;
        lpwndpl.rcNormalPosition = normal;
        return true;
    }

    public static bool SetWindowPlacement(HWND hWnd, ref WINDOWPLACEMENT lpwndpl) =>
        Host.SetPlacement(hWnd, lpwndpl.showCmd, lpwndpl.rcNormalPosition);

    public static bool GetWindowRect(HWND hWnd, out RECT lpRect)
    {
        lock (Host.Sync)
        {
            var window = Host.FindOrFail(hWnd);
            lpRect = window is null ? default : Host.ScreenRectOf(window);
            return window is not null;
        }
    }

    public static bool ScreenToClient(HWND hWnd, ref POINT lpPoint)
    {
        lock (Host.Sync)
        {
            var window = Host.FindOrFail(hWnd);
            if (window is null) return false;
            var origin = Host.ScreenRectOf(window);
            lpPoint = new POINT(lpPoint.X - origin.left, lpPoint.Y - origin.top);
            return true;
        }
    }

    public static bool IsWindow(HWND hWnd)
    {
        lock (Host.Sync) return Host.Find(hWnd) is not null;
    }

    public static bool IsWindowVisible(HWND hWnd)
    {
        lock (Host.Sync) return Host.FindOrFail(hWnd) is { } window && Host.IsVisible(window);
    }

    public static bool IsIconic(HWND hWnd)
    {
        lock (Host.Sync) return Host.FindOrFail(hWnd) is { IsMinimized: true };
    }

    public static bool IsZoomed(HWND hWnd)
    {
        lock (Host.Sync) return Host.FindOrFail(hWnd) is { IsMaximized: true };
    }

    /// <summary>Whether the shell snapped the window (Win+arrow) and it has not been placed otherwise since.</summary>
    public static bool IsWindowArranged(HWND hwnd) => Host.IsArranged(hwnd);

    public static int GetWindowLong(HWND hWnd, WindowLongFlags nIndex) => Host.GetLong(hWnd, (int)nIndex);

    public static int SetWindowLong(HWND hWnd, WindowLongFlags nIndex, int dwNewLong) => Host.SetLong(hWnd, (int)nIndex, dwNewLong);

    public static IntPtr GetWindowLongPtr(HWND hWnd, WindowLongFlags nIndex) => (IntPtr)(uint)Host.GetLong(hWnd, (int)nIndex);

    public static bool SetLayeredWindowAttributes(HWND hwnd, COLORREF crKey, byte bAlpha, LayeredWindowAttributes dwFlags) =>
        Host.SetLayered(hwnd, bAlpha, (uint)dwFlags);

    public static bool SetProp(HWND hWnd, string lpString, IntPtr hData) => Host.SetProp(hWnd, lpString, hData);

    public static HWND SetParent(HWND hWndChild, [Optional] HWND hWndNewParent) => Host.SetParent(hWndChild, hWndNewParent);

    public static HWND GetParent(HWND hWnd) => Host.GetParent(hWnd);

    public static HWND GetAncestor(HWND hwnd, GetAncestorFlag gaFlags) => Host.GetAncestor(hwnd, (uint)gaFlags);

    public static HWND GetWindow(HWND hWnd, GetWindowCmd uCmd) => Host.GetRelative(hWnd, (uint)uCmd);

    public static HWND GetDesktopWindow() => Host.Root.Hwnd;

    public static int GetWindowTextLength(HWND hWnd)
    {
        lock (Host.Sync) return Host.FindOrFail(hWnd)?.Title.Length ?? 0;
    }

    public static int GetWindowText(HWND hWnd, StringBuilder lpString, int nMaxCount) =>
        CopyOut(WithLock(() => Host.FindOrFail(hWnd)?.Title), lpString, nMaxCount);

    public static int GetClassName(HWND hWnd, StringBuilder lpClassName, int nMaxCount) =>
        CopyOut(WithLock(() => Host.FindOrFail(hWnd)?.ClassName), lpClassName, nMaxCount);

    public static uint GetWindowThreadProcessId(HWND hWnd, out uint lpdwProcessId)
    {
        lock (Host.Sync)
        {
            var window = Host.FindOrFail(hWnd);
            lpdwProcessId = window?.ProcessId ?? 0;
            return window?.ThreadId ?? 0;
        }
    }

    public static HWND WindowFromPoint(POINT Point)
    {
        lock (Host.Sync) return Host.HitTestLocked(Point.X, Point.Y)?.Hwnd ?? HWND.NULL;
    }

    public static bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam)
    {
        foreach (var window in Host.TopLevelHandles())
            if (!lpEnumFunc(window, lParam)) return false;
        return true;
    }

    public static bool EnumChildWindows(HWND hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam)
    {
        var children = Host.DescendantHandles(hWndParent);
        if (children is null) return false;
        foreach (var child in children)
            if (!lpEnumFunc(child, lParam)) return false;
        return true;
    }

    public static HWND FindWindow([Optional] string? lpClassName, [Optional] string? lpWindowName) =>
        Host.FindChild(HWND.NULL, HWND.NULL, lpClassName, lpWindowName);

    public static HWND FindWindowEx([Optional] HWND hWndParent, [Optional] HWND hWndChildAfter, [Optional] string? lpszClass, [Optional] string? lpszWindow) =>
        Host.FindChild(hWndParent, hWndChildAfter, lpszClass, lpszWindow);

    public static HWND GetForegroundWindow() => Host.GetForeground();

    public static bool SetForegroundWindow(HWND hWnd) => Host.SetForeground(hWnd, restoreMinimized: false);

    public static void SwitchToThisWindow(HWND hWnd, bool fAltTab) => Host.SetForeground(hWnd, restoreMinimized: true);

    public static HWND SetFocus(HWND hWnd) => Host.SetFocus(hWnd);

    public static HWND SetCapture(HWND hWnd) => Host.SetCapture(hWnd);

    public static bool ReleaseCapture() => Host.ReleaseCapture();

    public static bool GetGUIThreadInfo(uint idThread, ref GUITHREADINFO pgui)
    {
        if (pgui.cbSize != Marshal.SizeOf<GUITHREADINFO>())
        {
            Marshal.SetLastPInvokeError(87);
            return false;
        }
        if (!Host.GuiThreadInfo(idThread, out var active, out var focus)) return false;
        pgui.flags = 0;
        pgui.hwndActive = active;
        pgui.hwndFocus = focus;
        return true;
    }

    private static string? WithLock(Func<string?> read)
    {
        lock (Host.Sync) return read();
    }

    private static int CopyOut(string? text, StringBuilder buffer, int maxCount)
    {
        buffer.Clear();
        if (text is null || maxCount <= 0) return 0;
        var copied = text.Length < maxCount ? text : text[..(maxCount - 1)];
        buffer.Append(copied);
        return copied.Length;
    }
}
