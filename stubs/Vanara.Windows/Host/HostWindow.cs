// Stand-in for a window as the Windows window manager (user32/DWM) keeps it: the state behind an HWND.
using Vanara.PInvoke;

namespace Vanara.Windows.Host;

/// <summary>
/// One window of the in-memory desktop. Coordinates in <see cref="Rect"/> are relative to the parent's
/// origin (screen coordinates for top-level windows); there is no non-client frame, so the client area is
/// the window rectangle.
/// </summary>
internal sealed class HostWindow(nint handle, string className, string title, uint processId, uint threadId)
{
    internal readonly nint Handle = handle;
    internal readonly string ClassName = className;
    internal string Title = title;
    internal uint Style;
    internal uint ExStyle;
    internal HostWindow? Parent;
    internal HostWindow? Owner;

    /// <summary>Children front-to-back (index 0 is the top of the z-order).</summary>
    internal readonly List<HostWindow> Children = [];

    internal readonly uint ProcessId = processId;
    internal readonly uint ThreadId = threadId;

    /// <summary>The class window procedure; null for system classes and other processes' windows.</summary>
    internal User32.WindowProc? Procedure;

    internal RECT Rect;

    /// <summary>The restored (normal) rectangle, in the same coordinates as <see cref="Rect"/>.</summary>
    internal RECT NormalRect;

    internal bool RestoreToMaximized;

    /// <summary>Snapped by the shell (Win+arrow) into part of its monitor; <see cref="NormalRect"/> keeps the rectangle it restores to.</summary>
    internal bool Arranged;
    internal readonly Dictionary<string, nint> Props = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The virtual desktop the window was placed on (meaningful for desktop-managed top-level windows).</summary>
    internal Guid DesktopId;

    internal bool AppCloaked;
    internal bool TransitionsForceDisabled;
    internal bool LayeredAlphaSet;
    internal byte LayeredAlpha = 255;

    /// <summary>Stays at the bottom of the z-order when activated (the shell's desktop window).</summary>
    internal bool PinnedToBottom;

    internal bool MessageOnly;
    internal bool Destroyed;

    internal HWND Hwnd => new(Handle);

    internal bool Has(uint style) => (Style & style) == style;

    internal bool HasEx(uint exStyle) => (ExStyle & exStyle) == exStyle;

    internal bool IsMinimized => Has(Ws.Minimize);

    internal bool IsMaximized => Has(Ws.Maximize);

    internal bool IsTopmost => HasEx(Ws.ExTopmost);
}

/// <summary>Raw style, message and flag values the model works with.</summary>
internal static class Ws
{
    internal const uint Popup = 0x8000_0000;
    internal const uint Child = 0x4000_0000;
    internal const uint Minimize = 0x2000_0000;
    internal const uint Visible = 0x1000_0000;
    internal const uint Maximize = 0x0100_0000;
    internal const uint OverlappedWindow = 0x00CF_0000;

    internal const uint ExTopmost = 0x0000_0008;
    internal const uint ExTransparent = 0x0000_0020;
    internal const uint ExToolWindow = 0x0000_0080;
    internal const uint ExLayered = 0x0008_0000;
    internal const uint ExNoRedirectionBitmap = 0x0020_0000;
    internal const uint ExNoActivate = 0x0800_0000;
}

internal static class Wm
{
    internal const uint Destroy = 0x0002;
    internal const uint Close = 0x0010;
    internal const uint Quit = 0x0012;
    internal const uint SysColorChange = 0x0015;
    internal const uint SettingChange = 0x001A;
    internal const uint CancelMode = 0x001F;
    internal const uint DisplayChange = 0x007E;
    internal const uint KeyDown = 0x0100;
    internal const uint KeyUp = 0x0101;
    internal const uint Char = 0x0102;
    internal const uint SysKeyDown = 0x0104;
    internal const uint SysKeyUp = 0x0105;
    internal const uint SysChar = 0x0106;
    internal const uint MouseMove = 0x0200;
    internal const uint LButtonDown = 0x0201;
    internal const uint LButtonUp = 0x0202;
    internal const uint RButtonDown = 0x0204;
    internal const uint RButtonUp = 0x0205;
    internal const uint MButtonDown = 0x0207;
    internal const uint MButtonUp = 0x0208;
    internal const uint MouseWheel = 0x020A;
    internal const uint MouseHWheel = 0x020E;
    internal const uint CaptureChanged = 0x0215;

    /// <summary>The undocumented message that makes Explorer create the wallpaper WorkerW under Progman.</summary>
    internal const uint SpawnWorkerW = 0x052C;
}

/// <summary>QS_* wake categories of queued items.</summary>
internal static class Qs
{
    internal const uint Key = 0x0001;
    internal const uint MouseMove = 0x0002;
    internal const uint MouseButton = 0x0004;
    internal const uint PostMessage = 0x0008;
    internal const uint SendMessage = 0x0040;
    internal const uint AllPostMessage = 0x0100;
}

/// <summary>Win32 error codes the model sets as the thread's last error.</summary>
internal static class Err
{
    internal const int AccessDenied = 5;
    internal const int InvalidHandle = 6;
    internal const int InvalidParameter = 87;
    internal const int InvalidWindowHandle = 1400;
    internal const int InvalidHookHandle = 1404;
    internal const int CannotFindWindowClass = 1407;
    internal const int ClassAlreadyExists = 1410;
    internal const int InvalidIndex = 1413;
    internal const int InvalidHookFilter = 1426;
    internal const int GlobalOnlyHook = 1429;
    internal const int InvalidThreadId = 1444;
    internal const int Timeout = 1460;

    internal static void Set(int code) => System.Runtime.InteropServices.Marshal.SetLastPInvokeError(code);
}
