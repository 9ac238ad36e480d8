/*
 * Wraps a window handle this code owns so that disposing it destroys the window at most once. A
 * window built through the fabric is destroyed by calling the fabric, while one converted from a
 * SafeHWND is destroyed by disposing that safe handle. A null SafeHWND is rejected with an
 * exception on conversion.
 */
using System;

using Quaviren.Foundation.Infrastructure;
using Quaviren.WindowsSubstrate.Abstractions.OwnedWindows;
using Vanara.PInvoke;

using User32 = Vanara.PInvoke.User32;

namespace Quaviren.WindowsShellFacade.WindowHandles
{
    [AntiCorruptionLayer]
    public sealed class OwnedWindowHandle : WindowHandle, IDisposable
    {
        readonly Action _destroyWindow;
        bool _disposed;

        public OwnedWindowHandle(HWND hwnd, IOwnedWindowFabric fabric)
            : base(hwnd)
        {
            _destroyWindow = () => fabric.DestroyWindow(hwnd);
        }

        OwnedWindowHandle(User32.SafeHWND hwnd) : base(hwnd) => _destroyWindow = hwnd.Dispose;

        public static implicit operator OwnedWindowHandle(User32.SafeHWND handle)
        {
            if (handle != User32.SafeHWND.Null)
                return new OwnedWindowHandle(handle);
            else
                throw new Exception($"Cannot create a {nameof(OwnedWindowHandle)} to User32.{nameof(User32.SafeHWND)}.{nameof(User32.SafeHWND.Null)}");
        }

        public void Dispose()
        {
            // The flag is set before the destroy action runs, so repeat calls do nothing.
            if (_disposed) return;

            _disposed = true;
            _destroyWindow();
        }
    }
}
