using System.ComponentModel;
using System.Runtime.InteropServices;
using Quaviren.Foundation.COM;
using Quaviren.Foundation.Infrastructure;
using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.Messaging;

/// <summary>
/// A hidden top-level window on a thread of its own that hands the messages Windows broadcasts to every
/// top-level window (WM_DISPLAYCHANGE, WM_SETTINGCHANGE, WM_SYSCOLORCHANGE...) to a callback on that thread.
/// A message-only window would never see them.
/// </summary>
[AntiCorruptionLayer]
internal sealed class BroadcastReceiverWindow : IDisposable
{
    private const string ClassName = "QuavirenBroadcastReceiver";

    private readonly StaApartmentThread _thread = new();
    private readonly User32.SafeHWND _window;
    private bool _disposed;

    /// <param name="onBroadcast">Called on the window's thread with each message, its wParam and lParam.</param>
    public BroadcastReceiverWindow(Action<uint, nint, nint> onBroadcast)
    {
        _window = _thread.Run(() =>
        {
            RoutedWindowClasses.EnsureRegistered(ClassName);
            // Without WS_VISIBLE it is never shown or activated; the tool-window style keeps it out of the
            // taskbar and the window switcher should anything show it.
            var window = User32.CreateWindowEx(User32.WindowStylesEx.WS_EX_TOOLWINDOW, ClassName, null, User32.WindowStyles.WS_POPUP);
            if (window.IsInvalid)
                throw new Win32Exception(Marshal.GetLastPInvokeError(), "Creating the window that receives system broadcasts failed.");
            RoutedWindowClasses.Attach(window, (message, wParam, lParam) =>
            {
                onBroadcast(message, wParam, lParam);
                return false;
            });
            return window;
        });
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Destroyed on the thread that made it, the only one allowed to.
        _thread.Run(() =>
        {
            RoutedWindowClasses.Detach(_window);
            _window.Dispose();
        });
        _thread.Dispose();
    }
}
