using System.Collections.Concurrent;
using Quaviren.WindowsSubstrate.Abstractions.Input;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Quaviren.WindowsSubstrate.Input;
using Vanara.PInvoke;
using Vanara.Windows.Host;

namespace Quaviren.Tests.WindowsSubstrate;

public class InputTests
{
    /// <summary>F13: on no keyboard in use here, so no other input is mistaken for the test's.</summary>
    private const ushort F13 = 0x7C;

    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(5);

    private static DesktopHost Desktop => DesktopHost.Current;

    [Fact]
    public void An_injected_keystroke_reaches_the_keyboard_hook_on_its_hook_thread_and_the_held_key_is_reported_down()
    {
        using var hookThread = new InputHookThread();
        var strokes = new BlockingCollection<(RawKeyStroke Stroke, string? Thread)>();
        var injector = new InputInjector();
        var state = new Win32InputState();
        using (new SetWindowsHookExInputHooks().InstallKeyboardHook(hookThread, stroke =>
               {
                   if (stroke.VirtualKey == F13) strokes.Add((stroke, Thread.CurrentThread.Name));
                   return false;
               }))
        {
            injector.Press(F13);
            Assert.Equal((new RawKeyStroke(F13, IsPress: true, IsInjected: true), "input hooks"), Take(strokes));
            Assert.True(Desktop.WaitForInputIdle(Patience));
            Assert.True(state.IsKeyDown(F13));

            injector.Release(F13);
            Assert.Equal((new RawKeyStroke(F13, IsPress: false, IsInjected: true), "input hooks"), Take(strokes));
            Assert.True(Desktop.WaitForInputIdle(Patience));
            Assert.False(state.IsKeyDown(F13));
        }
    }

    [Fact]
    public void A_keystroke_the_hook_swallows_never_reaches_Windows()
    {
        using var hookThread = new InputHookThread();
        var injector = new InputInjector();
        using (new SetWindowsHookExInputHooks().InstallKeyboardHook(hookThread, stroke => stroke.VirtualKey == F13))
        {
            injector.Press(F13);
            Assert.True(Desktop.WaitForInputIdle(Patience));
            Assert.False(new Win32InputState().IsKeyDown(F13));
            injector.Release(F13);
        }
        Assert.True(Desktop.WaitForInputIdle(Patience));
    }

    [Fact]
    public void A_click_injected_at_a_screen_point_reaches_the_mouse_hook_there_and_leaves_the_cursor_on_it()
    {
        using var hookThread = new InputHookThread();
        var events = new BlockingCollection<MouseEvent>();
        var point = new ScreenPoint(1234, 567);
        using (new SetWindowsHookExInputHooks().InstallMouseHook(hookThread, mouse =>
               {
                   events.Add(mouse);
                   return false;
               }))
        {
            new InputInjector().LeftClickAt((int)point.Right, (int)point.Down);

            Assert.Equal(new MouseEvent(MouseAction.Moved, point), Take(events));
            Assert.Equal(new MouseEvent(MouseAction.LeftButtonPressed, point), Take(events));
            Assert.Equal(new MouseEvent(MouseAction.LeftButtonReleased, point), Take(events));
        }
        Assert.True(Desktop.WaitForInputIdle(Patience));
        Assert.Equal(new POINT(1234, 567), new Win32InputState().CursorPosition());
    }

    private static T Take<T>(BlockingCollection<T> heard) =>
        heard.TryTake(out var next, Patience) ? next : throw new TimeoutException($"Nothing reached the hook within {Patience.TotalSeconds} seconds.");
}
