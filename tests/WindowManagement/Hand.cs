using Quaviren.WindowsSubstrate.Input;
using Vanara.PInvoke;
using Vanara.Windows.Host;

namespace Quaviren.Tests.WindowManagement;

/// <summary>The user's hand on the stand-in keyboard and mouse: every press and move goes through the low-level hooks.</summary>
internal static class Hand
{
    public const int Ctrl = 0xA2, Alt = 0xA4, Win = 0x5B, Escape = 0x1B;

    private static DesktopHost Host => DesktopHost.Current;

    /// <summary>Whether Shift, Ctrl, Alt and Win are all up, the keys the worker sends for a snap among them.</summary>
    public static bool ModifiersUp => !new[] { 0x10, 0x11, 0x12, 0x5B }.Any(new Win32InputState().IsKeyDown);

    /// <summary>Holds the modifiers down, in order, until disposed; then lets go of them in reverse.</summary>
    public static IDisposable Holding(params int[] modifiers)
    {
        foreach (var modifier in modifiers) Host.KeyDown(modifier);
        return new LetGo(modifiers);
    }

    /// <summary>Presses the modifiers together and lets go of them at once, touching nothing else.</summary>
    public static void Tap(params int[] modifiers) => Holding(modifiers).Dispose();

    /// <summary>Presses the key and lets it go.</summary>
    public static void Type(int key)
    {
        Host.KeyDown(key);
        Host.KeyUp(key);
    }

    /// <summary>A left click at a point, without moving in between.</summary>
    public static void Click(int x, int y)
    {
        Host.MouseMoveTo(x, y);
        Host.MouseButtonChange(MouseButton.Left, down: true);
        Host.MouseButtonChange(MouseButton.Left, down: false);
    }

    /// <summary>Presses the button at <paramref name="from"/>, moves to <paramref name="to"/> in steps and lets go there.</summary>
    public static void Drag(MouseButton button, POINT from, POINT to)
    {
        Host.MouseMoveTo(from.X, from.Y);
        Host.MouseButtonChange(button, down: true);
        for (var step = 1; step <= 4; step++)
            Host.MouseMoveTo(from.X + (to.X - from.X) * step / 4, from.Y + (to.Y - from.Y) * step / 4);
        Host.MouseButtonChange(button, down: false);
    }

    private sealed class LetGo(int[] modifiers) : IDisposable
    {
        public void Dispose()
        {
            foreach (var modifier in modifiers.Reverse()) Host.KeyUp(modifier);
        }
    }
}
