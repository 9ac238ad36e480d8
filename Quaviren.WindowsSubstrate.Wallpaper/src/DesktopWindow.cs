/*
 * Wraps a native window handle so that desktop windows compare, hash and print by that handle
 * value alone.
 */
#nullable enable

using System;
using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.WallpaperDisplayTakeover;

internal class DesktopWindow : IEquatable<DesktopWindow>
{
    internal DesktopWindow(HWND handle)
    {
        Handle = handle;
    }

    internal HWND Handle { get; }

    public bool Equals(DesktopWindow? other)
    {
        return other != null && other.Handle == Handle;
    }

    public override bool Equals(object? obj)
    {
        // Objects that are not a DesktopWindow cast to null, so they compare unequal.
        return Equals(obj as DesktopWindow);
    }

    public override int GetHashCode()
    {
        return Handle.GetHashCode();
    }

    public override string ToString()
    {
        // A handle of 255 prints as 0xFF.
        return $"0x{(long)(nint)Handle:X}";
    }
}
