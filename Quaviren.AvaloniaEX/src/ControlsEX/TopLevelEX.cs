/*
 * Gives any Avalonia Window a facade WindowHandle, made from its platform handle wrapped as a
 * Vanara HWND.
 */
using Vanara.PInvoke;
using Quaviren.WindowsShellFacade.WindowHandles;
using Avalonia.Controls;
using Avalonia.Platform;

namespace Quaviren.AvaloniaEX.ControlsEX;

/// <summary>
/// Helpers for <see cref="TopLevel"/>.
/// </summary>
internal static class TopLevelEX
{
    extension(Window @this)
    {
        // Private, so only WindowHandle below reads it.
        private HWND Hwnd => new(@this.TryGetPlatformHandle()!.Handle);

        // The HWND converts implicitly to WindowHandle.
        public WindowHandle WindowHandle => @this.Hwnd;
    }
}
