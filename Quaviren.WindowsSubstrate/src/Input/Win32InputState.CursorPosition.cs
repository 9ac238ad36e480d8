/*
 * Exposes the live cursor position from Win32InputState by delegating to a nested static class
 * that calls User32.GetCursorPos through Vanara.
 */
using Quaviren.Foundation.Infrastructure;
using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.Input;

public sealed partial class Win32InputState
{
    /// <summary>Reads the live cursor position.</summary>
    public POINT CursorPosition()
    {
        return CursorNative.CursorPosition();
    }

    [AntiCorruptionLayer]
    private static class CursorNative
    {
        public static POINT CursorPosition() { User32.GetCursorPos(out var cursor); return cursor; }
    }
}
