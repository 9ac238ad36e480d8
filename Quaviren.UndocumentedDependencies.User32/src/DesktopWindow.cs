using System;
using Vanara.PInvoke;

namespace Quaviren.UndocumentedDependencies.User32.WallpaperDisplayTakeover;

/// <summary>
/// Wraps a window handle so the rest of the library does not pass raw pointers around unnecessarily.
/// </summary>
internal class DesktopWindow(HWND handle) : IEquatable<DesktopWindow>
{
    /// <summary>
    /// The native window handle.
    /// </summary>
    internal HWND Handle { get; } = handle;

    /// <inheritdoc />
    public bool Equals(DesktopWindow? other) => other is not null && other.Handle == Handle;

    /// <inheritdoc />
    public override bool Equals(object? obj) => Equals(obj as DesktopWindow);

    /// <inheritdoc />
    public override int GetHashCode() => Handle.GetHashCode();

    /// <inheritdoc />
    public override string ToString() => "0x" + ((long)(nint)Handle).ToString("X");
}
