/*
 * Turns a raw Win32 message id and its lParam into a typed mouse or capture event, or into null
 * for any other message.
 */
namespace Quaviren.Windowing;

using System;
using Quaviren.WindowsSubstrate.Abstractions.WindowClientAreaSpace;
using Vanara.PInvoke;

public readonly record struct WindowMessage(WindowMessageKind Kind, WindowClientAreaPoint At)
{
    /// <summary>
    /// Only five message ids map; a capture change carries no point, so At is left at its default
    /// value.
    /// </summary>
    public static WindowMessage? From(uint message, IntPtr lParam) => (User32.WindowMessage)message switch
    {
        User32.WindowMessage.WM_LBUTTONDOWN => new WindowMessage(WindowMessageKind.LeftButtonDown, PointOf(lParam)),
        User32.WindowMessage.WM_LBUTTONUP => new WindowMessage(WindowMessageKind.LeftButtonUp, PointOf(lParam)),
        User32.WindowMessage.WM_RBUTTONUP => new WindowMessage(WindowMessageKind.RightButtonUp, PointOf(lParam)),
        User32.WindowMessage.WM_MOUSEMOVE => new WindowMessage(WindowMessageKind.MouseMove, PointOf(lParam)),
        User32.WindowMessage.WM_CAPTURECHANGED => new WindowMessage(WindowMessageKind.CaptureChanged, default),
        _ => null,
    };

    static WindowClientAreaPoint PointOf(IntPtr lParam)
    {
        var value = lParam.ToInt64();
        // Low and high 16 bits are read as signed shorts, so a point left of the client area stays
        // negative: low word 0xFFFB gives x = -5.
        return new(new(unchecked((short)(value & 0xffff))), new(unchecked((short)((value >> 16) & 0xffff))));
    }
};
