using System.ComponentModel;
using System.Runtime.InteropServices;
using Compze.Internals.Logging;
using Quaviren.Foundation.Infrastructure;
using Quaviren.WindowsSubstrate.Abstractions.Input;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.Input;

/// <summary>
/// System-wide low-level keyboard and mouse hooks (WH_KEYBOARD_LL, WH_MOUSE_LL). Each hook is installed, run and
/// removed on the given <see cref="InputHookThread"/>, whose message loop Windows calls the hook from; a handler
/// answering true swallows the input, so neither the system nor any other application sees it.
/// </summary>
[AntiCorruptionLayer]
public sealed class SetWindowsHookExInputHooks : ILowLevelInputHooks
{
    private static readonly ILogger Log = CompzeLogger.For<SetWindowsHookExInputHooks>();

    /// <summary>HC_ACTION: the only code a low-level hook acts on; any other is passed straight on.</summary>
    private const int HcAction = 0;

    public IDisposable InstallKeyboardHook(InputHookThread deliveryThread, Func<RawKeyStroke, bool> onStroke) =>
        Install(deliveryThread, User32.HookType.WH_KEYBOARD_LL, (wParam, lParam) =>
        {
            var stroke = Marshal.PtrToStructure<User32.KBDLLHOOKSTRUCT>(lParam);
            return onStroke(new RawKeyStroke(
                (int)stroke.vkCode,
                IsPress: !stroke.flags.HasFlag(User32.LLKHF.LLKHF_UP),
                IsInjected: stroke.flags.HasFlag(User32.LLKHF.LLKHF_INJECTED)));
        });

    public IDisposable InstallMouseHook(InputHookThread deliveryThread, Func<MouseEvent, bool> onEvent) =>
        Install(deliveryThread, User32.HookType.WH_MOUSE_LL, (wParam, lParam) =>
        {
            var mouse = Marshal.PtrToStructure<User32.MSLLHOOKSTRUCT>(lParam);
            // Input with no MouseAction (horizontal wheel, X buttons) goes on untouched.
            return ActionOf((uint)wParam, mouse.mouseData) is { } action &&
                   onEvent(new MouseEvent(action, new ScreenPoint(mouse.pt.X, mouse.pt.Y)));
        });

    /// <summary>The wheel delta is the signed high word of mouseData; away from the user is forward.</summary>
    private static MouseAction? ActionOf(uint message, uint mouseData) => (User32.WindowMessage)message switch
    {
        User32.WindowMessage.WM_MOUSEMOVE => MouseAction.Moved,
        User32.WindowMessage.WM_LBUTTONDOWN => MouseAction.LeftButtonPressed,
        User32.WindowMessage.WM_LBUTTONUP => MouseAction.LeftButtonReleased,
        User32.WindowMessage.WM_RBUTTONDOWN => MouseAction.RightButtonPressed,
        User32.WindowMessage.WM_RBUTTONUP => MouseAction.RightButtonReleased,
        User32.WindowMessage.WM_MBUTTONDOWN => MouseAction.MiddleButtonPressed,
        User32.WindowMessage.WM_MBUTTONUP => MouseAction.MiddleButtonReleased,
        User32.WindowMessage.WM_MOUSEWHEEL => (short)(mouseData >> 16) > 0 ? MouseAction.WheelForward : MouseAction.WheelBack,
        _ => null,
    };

    private static IDisposable Install(InputHookThread deliveryThread, User32.HookType type, Func<nint, nint, bool> swallows)
    {
        // The procedure is held by the installation: Windows calls it until the hook is removed, and a
        // collected delegate would crash the process on the next input.
        User32.SafeHHOOK hook = null!;
        User32.HookProc procedure = (code, wParam, lParam) =>
        {
            if (code == HcAction && SwallowedBy(swallows, type, wParam, lParam)) return 1;
            return User32.CallNextHookEx(hook, code, wParam, lParam);
        };
        // Assigned on the hook thread itself, which calls the procedure only once it pumps again.
        deliveryThread.Run(() => { hook = User32.SetWindowsHookEx(type, procedure, HINSTANCE.NULL, 0); });
        if (hook.IsInvalid)
            throw new Win32Exception(Marshal.GetLastPInvokeError(), $"Installing the {type} hook failed.");
        return new Installation(deliveryThread, hook, procedure);
    }

    /// <summary>
    /// A handler that throws lets the input pass: an exception escaping into Windows' call would end the
    /// process, and a hook that fails closed would take the keyboard or mouse away from the user.
    /// </summary>
    private static bool SwallowedBy(Func<nint, nint, bool> swallows, User32.HookType type, nint wParam, nint lParam)
    {
        try
        {
            return swallows(wParam, lParam);
        }
        catch (Exception exception)
        {
            Log.Error(exception, $"The {type} hook handler failed; the input was passed on.");
            return false;
        }
    }

    private sealed class Installation(InputHookThread deliveryThread, User32.SafeHHOOK hook, User32.HookProc procedure) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            // Removed on the thread that installed it, like every other change to the hook.
            deliveryThread.Run(hook.Dispose);
            GC.KeepAlive(procedure);
        }
    }
}
