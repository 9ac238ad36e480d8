using Quaviren.Foundation.Infrastructure;
using Quaviren.WindowsSubstrate.Abstractions.Input;
using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.Input;

/// <summary>
/// Reads the live physical state of keys. A point sample rather than an event
/// stream — used where a condition needs "is this key held right now",
/// as distinct from a stroke that just happened.
/// </summary>
public sealed partial class Win32InputState : IInputState
{
    /// <summary>Whether the key is down at the moment of the call.</summary>
    public bool IsKeyDown(int virtualKey) => Native.GetAsyncKeyState(virtualKey) < 0; // sign bit, not the low bit

    /// <summary>
    /// Native calls are kept behind this nested class so callers see only the contract's key
    /// code.
    /// </summary>
    [AntiCorruptionLayer]
    private static class Native
    {
        public static short GetAsyncKeyState(int virtualKey) => User32.GetAsyncKeyState(virtualKey);
    }
}
