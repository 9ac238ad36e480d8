using System.ComponentModel;
using System.Runtime.InteropServices;
using Quaviren.Foundation.Infrastructure;
using Quaviren.WindowsSubstrate.Abstractions.Input.Injection;
using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.Input;

/// <summary>
/// Synthesizes keyboard and mouse input with SendInput. Windows marks it as injected, so low-level hooks can
/// tell it from the user's own input.
/// </summary>
[AntiCorruptionLayer]
public sealed class InputInjector : IInputInjector
{
    /// <summary>Absolute SendInput coordinates run from 0 to 65535 across the whole virtual screen.</summary>
    private const long AbsoluteRange = 65_536;

    public void Press(ushort virtualKey, bool extended = false) => Send(Key(virtualKey, extended, up: false));

    public void Release(ushort virtualKey, bool extended = false) => Send(Key(virtualKey, extended, up: true));

    /// <summary>Both halves go in one SendInput, so no other input can come between them.</summary>
    public void Tap(ushort virtualKey, bool extended = false) =>
        Send(Key(virtualKey, extended, up: false), Key(virtualKey, extended, up: true));

    /// <summary>Moves the cursor to the screen point, then presses and releases the left button there, in one SendInput.</summary>
    public void LeftClickAt(int x, int y)
    {
        int left = Metric(User32.SystemMetric.SM_XVIRTUALSCREEN), top = Metric(User32.SystemMetric.SM_YVIRTUALSCREEN);
        int width = Metric(User32.SystemMetric.SM_CXVIRTUALSCREEN), height = Metric(User32.SystemMetric.SM_CYVIRTUALSCREEN);
        Send(
            new User32.INPUT(
                User32.MOUSEEVENTF.MOUSEEVENTF_MOVE | User32.MOUSEEVENTF.MOUSEEVENTF_ABSOLUTE | User32.MOUSEEVENTF.MOUSEEVENTF_VIRTUALDESK,
                dx: Normalized(x - left, width),
                dy: Normalized(y - top, height)),
            new User32.INPUT(User32.MOUSEEVENTF.MOUSEEVENTF_LEFTDOWN),
            new User32.INPUT(User32.MOUSEEVENTF.MOUSEEVENTF_LEFTUP));
    }

    /// <summary>
    /// Windows maps an absolute coordinate c to the pixel ⌊c · extent / 65536⌋, so the smallest c that maps to
    /// <paramref name="pixel"/> is rounded up from pixel · 65536 / extent.
    /// </summary>
    private static int Normalized(int pixel, int extent) => (int)((pixel * AbsoluteRange + extent - 1) / extent);

    private static User32.INPUT Key(ushort virtualKey, bool extended, bool up) =>
        new((extended ? User32.KEYEVENTF.KEYEVENTF_EXTENDEDKEY : 0) | (up ? User32.KEYEVENTF.KEYEVENTF_KEYUP : 0), virtualKey);

    private static void Send(params User32.INPUT[] inputs)
    {
        // Fewer inputs sent than given means the input was blocked, by another desktop or a higher
        // integrity level.
        if (User32.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<User32.INPUT>()) != inputs.Length)
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "Windows did not accept the synthesized input.");
    }

    private static int Metric(User32.SystemMetric metric) => User32.GetSystemMetrics(metric);
}
