using Quaviren.Foundation;
using Vanara.PInvoke;

namespace Quaviren.Input;

/// <summary>
/// Reads the live physical state of keys. A point sample rather than an event
/// stream — used where a condition needs "is this key held right now",
/// as distinct from a stroke that just happened.
/// </summary>
public static class KeyState
{
    /// <summary>Whether the key is down at the moment of the call.</summary>
    public static bool IsDown(ModifierKey key) => Native.GetAsyncKeyState(key) < 0; // sign bit, not the low bit

    /// <summary>
    /// Native calls are kept behind this nested class so callers see only the application's key
    /// type.
    /// </summary>
    [AntiCorruptionLayer]
    private static class Native
    {
        public static short GetAsyncKeyState(ModifierKey key) => User32.GetAsyncKeyState((int)key);
    }
}
