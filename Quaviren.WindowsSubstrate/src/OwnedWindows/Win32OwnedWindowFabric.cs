using System.ComponentModel;
using System.Runtime.InteropServices;
using Compze.Internals.Logging;
using Quaviren.Foundation.Infrastructure;
using Quaviren.WindowsSubstrate.Abstractions.OwnedWindows;
using Quaviren.WindowsSubstrate.Abstractions.WindowSystem;
using Quaviren.WindowsSubstrate.Messaging;
using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.OwnedWindows;

/// <summary>
/// Creates and destroys the shell's own Win32 windows. A window belongs to the thread that creates it: its
/// messages are dispatched by that thread's message loop, and only that thread may destroy it.
/// </summary>
[AntiCorruptionLayer]
public sealed class Win32OwnedWindowFabric : IOwnedWindowFabric
{
    private static readonly ILogger Log = CompzeLogger.For<Win32OwnedWindowFabric>();

    /// <summary>A window of an existing class — a system class such as STATIC, or one registered elsewhere.</summary>
    public HWND CreateWindow(string className, WindowStyles styles, HWND parent, int x, int y, int width, int height) =>
        Create(className, styles, parent, x, y, width, height);

    /// <summary>
    /// Registers the class on first use; every window created here under it hands its mouse messages to its own
    /// handler, and the rest (and those the handler leaves) get the default processing.
    /// </summary>
    public HWND CreateMessageReceivingWindow(string className, WindowStyles styles, HWND parent, int x, int y, int width, int height, Func<WindowMouseMessage, bool> onMouseMessage)
    {
        RoutedWindowClasses.EnsureRegistered(className);
        var window = Create(className, styles, parent, x, y, width, height);
        RoutedWindowClasses.Attach(window, (message, wParam, lParam) =>
            WindowMouseMessage.FromUser32WindowMessage(window, message, wParam, lParam) is { } mouseMessage && onMouseMessage(mouseMessage));
        return window;
    }

    /// <summary>
    /// A window already gone (destroyed with its parent or owner) is only logged; its handler is dropped
    /// either way.
    /// </summary>
    public void DestroyWindow(HWND window)
    {
        if (!User32.DestroyWindow(window))
            Log.Warning($"Destroying window 0x{window.DangerousGetHandle():X} failed (Win32 error {Marshal.GetLastPInvokeError()}).");
        RoutedWindowClasses.Detach(window);
    }

    private static HWND Create(string className, WindowStyles styles, HWND parent, int x, int y, int width, int height)
    {
        using var created = User32.CreateWindowEx(styles.Extended, className, null, styles.Standard, x, y, width, height, parent);
        if (created.IsInvalid)
            throw new Win32Exception(Marshal.GetLastPInvokeError(), $"Creating a '{className}' window failed.");
        HWND window = created;
        // The caller destroys the window through DestroyWindow; the safe handle must not do it as well.
        created.SetHandleAsInvalid();
        return window;
    }
}
