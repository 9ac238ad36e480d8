using System.Runtime.InteropServices;
using System.Text;
using Quaviren.Foundation.Infrastructure;
using Quaviren.UndocumentedDependencies.User32;
using Quaviren.WindowsSubstrate.Abstractions.WindowSystem;
using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.WindowSystem;

/// <summary>
/// The window system as Windows provides it: user32 for windows, placement, focus and messages, the DWM for
/// compositor attributes, and user32's undocumented exports for window bands and live-preview exclusion.
/// </summary>
[AntiCorruptionLayer]
public sealed class Win32WindowSystem : IWindowSystem
{
    /// <summary>The longest class name Windows registers (256 characters with the terminator).</summary>
    private const int MaxClassName = 256;

    // ---------------------------------------------------------------- reads

    public IReadOnlyList<HWND> EnumerateTopLevelWindows()
    {
        List<HWND> windows = [];
        User32.EnumWindows((window, _) =>
        {
            windows.Add(window);
            return true;
        }, IntPtr.Zero);
        return windows;
    }

    public bool IsWindowVisible(HWND window) => User32.IsWindowVisible(window);

    public bool IsIconic(HWND window) => User32.IsIconic(window);

    public bool IsZoomed(HWND window) => User32.IsZoomed(window);

    public bool IsWindowArranged(HWND window) => User32.IsWindowArranged(window);

    public HWND GetAncestor(HWND window, User32.GetAncestorFlag ancestor) => User32.GetAncestor(window, ancestor);

    public HWND GetDesktopWindow() => User32.GetDesktopWindow();

    public User32.WindowStyles GetWindowStyle(HWND window) =>
        unchecked((User32.WindowStyles)User32.GetWindowLong(window, User32.WindowLongFlags.GWL_STYLE));

    public User32.WindowStylesEx GetWindowExStyle(HWND window) =>
        unchecked((User32.WindowStylesEx)User32.GetWindowLong(window, User32.WindowLongFlags.GWL_EXSTYLE));

    /// <summary>Empty for a window without a title, and for one that is gone.</summary>
    public string GetWindowText(HWND window)
    {
        var text = new StringBuilder(User32.GetWindowTextLength(window) + 1);
        User32.GetWindowText(window, text, text.Capacity);
        return text.ToString();
    }

    public bool GetWindowRect(HWND window, out RECT rect) => User32.GetWindowRect(window, out rect);

    public string GetClassName(HWND window)
    {
        var name = new StringBuilder(MaxClassName);
        User32.GetClassName(window, name, name.Capacity);
        return name.ToString();
    }

    public HWND GetOwner(HWND window) => User32.GetWindow(window, User32.GetWindowCmd.GW_OWNER);

    public uint GetWindowProcessId(HWND window)
    {
        User32.GetWindowThreadProcessId(window, out var processId);
        return processId;
    }

    public HWND WindowFromPoint(POINT point) => User32.WindowFromPoint(point);

    public HWND FindWindow(string className) => User32.FindWindow(className, null);

    public HWND FindWindowEx(HWND parent, HWND childAfter, string className) => User32.FindWindowEx(parent, childAfter, className, null);

    /// <summary>Every descendant, not only the direct children.</summary>
    public IReadOnlyList<HWND> EnumerateChildWindows(HWND parent)
    {
        List<HWND> children = [];
        User32.EnumChildWindows(parent, (child, _) =>
        {
            children.Add(child);
            return true;
        }, IntPtr.Zero);
        return children;
    }

    // ---------------------------------------------------------------- placement

    public void ShowWindow(HWND window, ShowWindowCommand command) => User32.ShowWindow(window, command);

    public User32.WINDOWPLACEMENT GetWindowPlacement(HWND window)
    {
        var placement = new User32.WINDOWPLACEMENT { length = (uint)Marshal.SizeOf<User32.WINDOWPLACEMENT>() };
        User32.GetWindowPlacement(window, ref placement);
        return placement;
    }

    public void SetWindowPlacement(HWND window, ref User32.WINDOWPLACEMENT placement)
    {
        placement.length = (uint)Marshal.SizeOf<User32.WINDOWPLACEMENT>();
        User32.SetWindowPlacement(window, ref placement);
    }

    public void SetWindowPos(HWND window, HWND insertAfter, int x, int y, int cx, int cy, User32.SetWindowPosFlags flags) =>
        User32.SetWindowPos(window, insertAfter, x, y, cx, cy, flags);

    public RECT GetPrimaryWorkArea() =>
        User32.SystemParametersInfo(User32.SPI.SPI_GETWORKAREA, out RECT workArea)
            ? workArea
            : throw new InvalidOperationException("Windows did not report the primary work area.");

    // ---------------------------------------------------------------- foreground, focus, capture

    public HWND GetForegroundWindow() => User32.GetForegroundWindow();

    /// <summary>Brings the window forward as Alt+Tab does, restoring it when minimized.</summary>
    public void SwitchToThisWindow(HWND window) => User32.SwitchToThisWindow(window, true);

    public User32.GUITHREADINFO? GetForegroundThreadGuiInfo()
    {
        var info = new User32.GUITHREADINFO { cbSize = (uint)Marshal.SizeOf<User32.GUITHREADINFO>() };
        // Thread 0 is the foreground thread.
        return User32.GetGUIThreadInfo(0, ref info) ? info : null;
    }

    public void SendCancelModeWithTimeout(HWND window, uint timeoutMilliseconds)
    {
        IntPtr result = IntPtr.Zero;
        User32.SendMessageTimeout(window, (uint)User32.WindowMessage.WM_CANCELMODE, IntPtr.Zero, IntPtr.Zero, User32.SMTO.SMTO_NORMAL, timeoutMilliseconds, ref result);
    }

    public void SetFocus(HWND window) => User32.SetFocus(window);

    public void SetCapture(HWND window) => User32.SetCapture(window);

    public void ReleaseCapture() => User32.ReleaseCapture();

    // ---------------------------------------------------------------- chrome

    public void SetWindowExStyle(HWND window, User32.WindowStylesEx value) =>
        User32.SetWindowLong(window, User32.WindowLongFlags.GWL_EXSTYLE, unchecked((int)value));

    public bool SetProp(HWND window, string name, nint value) => User32.SetProp(window, name, value);

    // ---------------------------------------------------------------- compositor attributes

    /// <summary>Cloaked by its app, by the shell (another virtual desktop) or through its top-level window.</summary>
    public bool IsCloaked(HWND window) =>
        DwmApi.DwmGetWindowAttribute(window, DwmApi.DWMWINDOWATTRIBUTE.DWMWA_CLOAKED, out uint cloaked).Succeeded && cloaked != 0;

    public RECT GetExtendedFrameBounds(HWND window)
    {
        DwmApi.DwmGetWindowAttribute(window, DwmApi.DWMWINDOWATTRIBUTE.DWMWA_EXTENDED_FRAME_BOUNDS, out RECT bounds).ThrowIfFailed();
        return bounds;
    }

    /// <summary>Only this process's own top-level windows can be cloaked.</summary>
    public void SetCloak(HWND window, bool cloak) =>
        DwmApi.DwmSetWindowAttribute(window, DwmApi.DWMWINDOWATTRIBUTE.DWMWA_CLOAK, cloak ? 1 : 0).ThrowIfFailed();

    public void SetTransitionsForceDisabled(HWND window, bool forceDisabled) =>
        DwmApi.DwmSetWindowAttribute(window, DwmApi.DWMWINDOWATTRIBUTE.DWMWA_TRANSITIONS_FORCEDISABLED, forceDisabled ? 1 : 0).ThrowIfFailed();

    public void ExcludeFromLivePreview(HWND window)
    {
        // The value is pinned so its address stays fixed while the native call reads the four
        // bytes given in cbData.
        var exclude = GCHandle.Alloc(1, GCHandleType.Pinned);
        var data = new User32Undocumented.WINDOWCOMPOSITIONATTRIBDATA
        {
            Attrib = User32Undocumented.WINDOWCOMPOSITIONATTRIB.WCA_EXCLUDED_FROM_LIVEPREVIEW,
            pvData = exclude.AddrOfPinnedObject(),
            cbData = sizeof(int),
        };
        try
        {
            if (!User32Undocumented.SetWindowCompositionAttribute(window, ref data))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastPInvokeError(), "Excluding the window from live preview failed.");
        }
        finally
        {
            exclude.Free();
        }
    }

    // ---------------------------------------------------------------- bands

    /// <summary>The export is undocumented: where user32 lacks it, the band cannot be read.</summary>
    public bool TryGetWindowBand(HWND window, out uint band)
    {
        try
        {
            return User32Undocumented.GetWindowBand(window, out band);
        }
        catch (Exception exception) when (exception is EntryPointNotFoundException or DllNotFoundException)
        {
            band = 0;
            return false;
        }
    }

    // ---------------------------------------------------------------- closing

    /// <summary>Asks the window's app to close it, without waiting for the answer.</summary>
    public void PostCloseMessage(HWND window) => User32.PostMessage(window, (uint)User32.WindowMessage.WM_CLOSE);
}
