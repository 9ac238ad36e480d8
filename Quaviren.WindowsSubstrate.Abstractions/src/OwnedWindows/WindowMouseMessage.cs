using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Quaviren.WindowsSubstrate.Abstractions.WindowClientAreaSpace;
using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.Abstractions.OwnedWindows;

/// <summary>
/// A mouse event for one of our own windows, client-relative to that window.
/// </summary>
public readonly record struct WindowMouseMessage(WindowMouseMessageKind Kind, WindowClientAreaPoint At)
{
    /// <summary>
    /// Translates the <c>WM_MOUSEMOVE</c>, <c>WM_LBUTTONDOWN</c>, <c>WM_LBUTTONUP</c>, <c>WM_RBUTTONDOWN</c>,
    /// <c>WM_RBUTTONUP</c>, <c>WM_MBUTTONDOWN</c>, <c>WM_MBUTTONUP</c>, <c>WM_MOUSEWHEEL</c>, or
    /// <c>WM_CAPTURECHANGED</c> messages to a semantic event. Null for all other messages.
    /// All offsets are provided directly in client co-ordinates.
    /// </summary>
    public static WindowMouseMessage? FromUser32WindowMessage(Vanara.PInvoke.HWND window, uint message, nint wParam, nint lParam) => (User32.WindowMessage)message switch {
        User32.WindowMessage.WM_LBUTTONDOWN => new (WindowMouseMessageKind.LeftButtonDown, PointOf(lParam)),
        User32.WindowMessage.WM_LBUTTONUP   => new (WindowMouseMessageKind.LeftButtonUp,   PointOf(lParam)),
        User32.WindowMessage.WM_RBUTTONDOWN => new (WindowMouseMessageKind.RightButtonDown, PointOf(lParam)),
        User32.WindowMessage.WM_RBUTTONUP   => new (WindowMouseMessageKind.RightButtonUp,   PointOf(lParam)),
        User32.WindowMessage.WM_MBUTTONDOWN => new (WindowMouseMessageKind.MiddleButtonDown, PointOf(lParam)),
        User32.WindowMessage.WM_MBUTTONUP   => new (WindowMouseMessageKind.MiddleButtonUp,   PointOf(lParam)),
        // The wheel's lParam is in screen coordinates, not the window's client coordinates, so unlike
        // every other mouse message it must be converted before the position means anything downstream.
        // A zero delta is discarded.
        User32.WindowMessage.WM_MOUSEWHEEL  => Wheel( window, wParam, lParam),
        User32.WindowMessage.WM_MOUSEMOVE     => new (WindowMouseMessageKind.MouseMove,      PointOf(lParam)),
        User32.WindowMessage.WM_CAPTURECHANGED => new (WindowMouseMessageKind.CaptureChanged, default),
        _                                      => null
    };

    /// <summary>
    /// Client coordinates arrive as signed 16-bit words. They go negative when a captured pointer
    /// is left of or above the client area.
    /// </summary>
    private static WindowClientAreaPoint PointOf(nint lParam) {
        var (x, y) = UnpackedWords(lParam);
        return new WindowClientAreaPoint(new Pixels(x), new Pixels(y));
    }

    private static WindowMouseMessage? Wheel(HWND window, nint wParam, nint lParam) {
        // The wheel delta is the signed high word of wParam. A positive delta means rotation away
        // from the user and is reported as WheelForward.
        short delta = (short)((wParam.ToInt64() >> 16) & 0xFFFF);
        if (delta == 0) return null;
        var (screenX, screenY) = UnpackedWords(lParam);
        POINT screen = new POINT(screenX, screenY);
        // ScreenToClient rewrites screen in place, so from here on it holds client coordinates.
        User32.ScreenToClient(window, ref screen);
        return new WindowMouseMessage(
            delta > 0 ? WindowMouseMessageKind.WheelForward : WindowMouseMessageKind.WheelBack,
            new WindowClientAreaPoint(new Pixels(screen.X), new Pixels(screen.Y)));
    }

    /// <summary>
    /// Only the low 32 bits are read. Casting each masked word to short sign-extends it, so lParam
    /// 0x0005FFFF unpacks to (-1, 5) rather than (65535, 5).
    /// </summary>
    private static (short low, short high) UnpackedWords(nint packed) {
        long raw = packed.ToInt64();
        return ((short)(raw & 0xFFFF), (short)((raw >> 16) & 0xFFFF));
    }
}
