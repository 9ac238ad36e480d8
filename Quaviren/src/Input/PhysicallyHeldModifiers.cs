using Compze.Contracts;
using Quaviren.Core.Input;
using Quaviren.Core.Input.Hooks;
using Quaviren.Foundation;

namespace Quaviren.Input;

/// <summary>
/// The modifiers physically held right now, from the full keyboard tally when, and only when, one is installed
/// (<see cref="SeeThroughSwallowedModifierKeys"/>), else the live key state.
/// </summary>
internal sealed class PhysicallyHeldModifiers
{
    private HeldModifierKeys? _hookTally;

    /// <summary>
    /// While the overlay eats every keystroke its globals see none, so the held modifiers are read from the
    /// hook's tally, which counts the keys as they pass, swallowed or not. Only one tally may be installed.
    /// </summary>
    public void SeeThroughSwallowedModifierKeys(HeldModifierKeys hookTally)
    {
        // A second install would replace the first tally without notice.
        Assert.True(_hookTally is null);
        _hookTally = hookTally;
    }

    public ModifierSet Current =>
        _hookTally?.Held ?? new ModifierSet(
            KeyState.IsDown(ModifierKey.Control),
            KeyState.IsDown(ModifierKey.Menu),
            KeyState.IsDown(ModifierKey.Shift),
            KeyState.IsDown(ModifierKey.LWin) || KeyState.IsDown(ModifierKey.RWin));

    public bool Any => Current.Any;
}
