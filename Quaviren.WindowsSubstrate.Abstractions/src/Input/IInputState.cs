using Quaviren.Foundation.Infrastructure;
using Vanara.PInvoke;

namespace Quaviren.WindowsSubstrate.Abstractions.Input;

// Anemic contract — operations only. The Win32-backed Implementation lives in
// the Logic layer; tests can substitute a fake without depending on user32.
public interface IInputState
{
    /// <summary>
    /// Callers reach the implementation through Current. A test can install its own instance for
    /// its context, and a process-wide install covers everything else.
    /// </summary>
    public static readonly AmbientInstance<IInputState> Ambient = new(nameof(IInputState));
    public static IInputState Current => Ambient.Current;
    public static IDisposable InstallForProcess(IInputState inputState) => Ambient.InstallForProcess(inputState);
    public static IDisposable InstallForCurrentTestContext(IInputState inputState) => Ambient.InstallForCurrentTestContext(inputState);

    bool IsKeyDown(int virtualKey);
    POINT CursorPosition();
}
