/*
 * Synthesizes input: key press, release and tap by virtual-key code with an extended-key flag,
 * plus left clicks at coordinates.
 */
namespace Quaviren.WindowsSubstrate.Abstractions.Input.Injection;

public interface IInputInjector
{
    void Press(ushort virtualKey, bool extended = false);

    void Release(ushort virtualKey, bool extended = false);

    void Tap(ushort virtualKey, bool extended = false);

    void LeftClickAt(int x, int y);
}
