using Quaviren.Foundation;
using Quaviren.Geometry.VirtualScreenSpace;
using Vanara.PInvoke;

namespace Quaviren.Input;

/// <summary>Reads the live cursor position.</summary>
public static class MouseCursor
{
    public static ScreenPoint Position
    {
        // Coordinates come in virtual-screen space, so they can be negative on monitors left of or
        // above the primary one.
        get { var cursor = Native.CursorPosition(); return new ScreenPoint(cursor.X, cursor.Y); }
    }

    [AntiCorruptionLayer]
    private static class Native
    {
        /// <summary>
        /// The result of GetCursorPos is not checked; on failure the returned point is whatever the
        /// out parameter holds.
        /// </summary>
        public static POINT CursorPosition() { User32.GetCursorPos(out var cursor); return cursor; }
    }
}
