using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Quaviren.Foundation.Infrastructure;
using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.Messaging;

/// <summary>
/// Window classes registered once per process whose windows each hand their messages to a handler of their
/// own: one class window procedure routes every message by window handle.
/// </summary>
[AntiCorruptionLayer]
internal static class RoutedWindowClasses
{
    private const int ErrorClassAlreadyExists = 1410;

    private static readonly ConcurrentDictionary<HWND, Func<uint, nint, nint, bool>> Handlers = new();
    private static readonly ConcurrentDictionary<string, bool> Registered = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Lock RegistrationLock = new();

    /// <summary>
    /// Held for the life of the process: Windows keeps calling the class procedure for as long as any window of
    /// the class exists.
    /// </summary>
    private static readonly User32.WindowProc Procedure = Route;

    /// <summary>Registers <paramref name="className"/> with the routing procedure, once.</summary>
    internal static void EnsureRegistered(string className)
    {
        lock (RegistrationLock)
        {
            if (Registered.ContainsKey(className)) return;
            var atom = User32.RegisterClassEx(new User32.WNDCLASSEX
            {
                cbSize = (uint)Marshal.SizeOf<User32.WNDCLASSEX>(),
                lpfnWndProc = Procedure,
                lpszClassName = className,
            });
            // Another part of the process registered the class under this name with its own procedure, so
            // its windows would never reach the handlers here.
            if (atom == 0)
            {
                var error = Marshal.GetLastPInvokeError();
                throw new Win32Exception(error, error == ErrorClassAlreadyExists
                    ? $"The window class '{className}' is already registered with another window procedure."
                    : $"Registering the window class '{className}' failed.");
            }
            Registered[className] = true;
        }
    }

    /// <summary>
    /// Sends the window's messages to <paramref name="handler"/>, which answers whether it handled one; the
    /// rest get the default processing.
    /// </summary>
    internal static void Attach(HWND window, Func<uint, nint, nint, bool> handler) => Handlers[window] = handler;

    internal static void Detach(HWND window) => Handlers.TryRemove(window, out _);

    private static nint Route(HWND window, uint message, nint wParam, nint lParam) =>
        Handlers.TryGetValue(window, out var handler) && handler(message, wParam, lParam)
            ? 0
            : User32.DefWindowProc(window, message, wParam, lParam);
}
