using Quaviren.Core.Input;
using Quaviren.Core.Input.Hooks;
using Quaviren.Foundation;
using Quaviren.Tests.WindowsShellFacade;
using Quaviren.WindowsSubstrate.Abstractions.Input;
using Quaviren.WindowsSubstrate.Input;
using static Vanara.PInvoke.User32;

namespace Quaviren.Tests.Core;

public class KeyboardHookTests
{
    private const int KeyA = 0x41;

    /// <summary>The input state, a hook thread and a keyboard hook handing its strokes to <paramref name="swallow"/>.</summary>
    private static (KeyboardHook Hook, List<KeyStroke> Strokes) Hook(StandInDesktop desktop, Func<KeyStroke, bool> swallow)
    {
        desktop.Keep(IInputState.InstallForCurrentTestContext(new Win32InputState()));
        var hookThread = desktop.Keep(new InputHookThread());
        var strokes = new List<KeyStroke>();
        var hook = desktop.Keep(new KeyboardHook(stroke =>
        {
            lock (strokes) strokes.Add(stroke);
            return swallow(stroke);
        }, hookThread, new SetWindowsHookExInputHooks()));
        return (hook, strokes);
    }

    /// <summary>SendInput hands its input to the input stream and returns; this waits until the stream has handled it.</summary>
    private static void Settle() => Assert.True(StandInDesktop.Host.WaitForInputIdle(TimeSpan.FromSeconds(5)));

    [Fact]
    public void Keys_sent_through_SendInput_reach_the_hook_and_the_held_modifiers_and_key_state_follow_them()
    {
        using var desktop = new StandInDesktop();
        var (hook, strokes) = Hook(desktop, _ => false);
        var injector = new InputInjector();

        injector.Press((ushort)VK.VK_LCONTROL);
        Settle();
        Assert.Equal(new ModifierSet(Ctrl: true), hook.HeldModifiers.Held);
        Assert.True(KeyState.IsDown(ModifierKey.Control));

        injector.Tap(KeyA);
        injector.Release((ushort)VK.VK_LCONTROL);
        Settle();
        Assert.Equal(new ModifierSet(), hook.HeldModifiers.Held);
        Assert.False(KeyState.IsDown(ModifierKey.Control));

        Assert.Equal(
        [
            new KeyStroke((int)VK.VK_LCONTROL, new ModifierSet(Ctrl: true), IsPress: true, IsInjected: true),
            new KeyStroke(KeyA, new ModifierSet(Ctrl: true), IsPress: true, IsInjected: true),
            new KeyStroke(KeyA, new ModifierSet(Ctrl: true), IsPress: false, IsInjected: true),
            new KeyStroke((int)VK.VK_LCONTROL, new ModifierSet(), IsPress: false, IsInjected: true),
        ], strokes);
    }

    [Fact]
    public void A_swallowed_modifier_press_stays_held_until_its_own_release_while_a_release_the_hook_missed_is_dropped()
    {
        using var desktop = new StandInDesktop();
        var (hook, strokes) = Hook(desktop, stroke => stroke is { VirtualKey: (int)VK.VK_LWIN, IsPress: true });
        var injector = new InputInjector();

        injector.Press((ushort)VK.VK_LWIN);
        injector.Tap(KeyA);
        Settle();
        Assert.False(KeyState.IsDown(ModifierKey.LWin));
        Assert.Equal(new ModifierSet(Win: true), strokes.Last().Modifiers);
        injector.Release((ushort)VK.VK_LWIN);
        Settle();
        Assert.Equal(new ModifierSet(), hook.HeldModifiers.Held);

        // A side-specific key counts for its modifier; once the system reports it up, its release was lost to the hook.
        var tally = new HeldModifierKeys();
        tally.Observe((int)VK.VK_RSHIFT, isPress: true);
        Assert.Equal(new ModifierSet(Shift: true), tally.Held);
        tally.Observe(KeyA, isPress: true);
        Assert.Equal(new ModifierSet(), tally.Held);
    }
}
