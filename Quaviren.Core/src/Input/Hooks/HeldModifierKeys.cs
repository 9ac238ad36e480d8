using System.Collections.Generic;
using System.Linq;
using Vanara.PInvoke;
using static Vanara.PInvoke.User32;
using Quaviren.Foundation;
using Quaviren.Core.Threading;
using Quaviren.WindowsSubstrate.Abstractions.Input;
using Compze.Internals.Logging;
using Compze.Threading;

namespace Quaviren.Core.Input.Hooks
{
    /// <summary>
    /// The modifier keys currently observed DOWN on the hook stream, kept as
    /// LOGICAL state through two OS behaviors that break a raw down/up tally:
    ///
    /// - PRESSES HIDDEN FROM THE OS: a modifier press the hook swallowed never
    ///   reached Windows, so the OS reports that key up while it is physically
    ///   held. <see cref="PressWasHiddenFromOs"/> marks such a key, and only its
    ///   own up event, through <see cref="Observe"/>, clears it.
    /// - RELEASES THE HOOK NEVER SAW: when the OS detaches a low-level hook,
    ///   events are lost and a release may never arrive. <see cref="Observe"/>
    ///   first drops any unmarked modifier the OS reports up, so no key stays
    ///   phantom-down.
    /// </summary>
    /// <remarks>
    /// Keyed by virtual-key code. All state is guarded by <see cref="_monitor"/>;
    /// <see cref="Held"/> reads it under the same lock.
    /// </remarks>
    public sealed class HeldModifierKeys
    {
        private readonly IMonitor _monitor = IMonitor.New();

        /// <summary>
        /// Whether <paramref name="key"/> is observed down now. Call only under
        /// <see cref="_monitor"/>.
        /// </summary>
        private bool IsDown(VK key) => _heldKeys.ContainsKey((int)key);

        /// <summary>
        /// The modifiers observed down, side-agnostic: a side-specific key counts
        /// for its modifier just as the side-agnostic code does.
        /// </summary>
        public ModifierSet Held => _monitor.Locked(() => new ModifierSet(
            Ctrl: IsDown(VK.VK_CONTROL) || IsDown(VK.VK_LCONTROL) || IsDown(VK.VK_RCONTROL),
            Alt: IsDown(VK.VK_MENU) || IsDown(VK.VK_LMENU) || IsDown(VK.VK_RMENU),
            Shift: IsDown(VK.VK_SHIFT) || IsDown(VK.VK_LSHIFT) || IsDown(VK.VK_RSHIFT),
            Win: IsDown(VK.VK_LWIN) || IsDown(VK.VK_RWIN)));

        /// <summary>
        /// Pairs one hook stroke: a modifier press records the key, a modifier
        /// release clears it; other keys leave the tally unchanged.
        ///
        /// BEFORE pairing, clears keys the OS already reports up: by the time a
        /// later event arrives without the matching release, that release was
        /// lost to hook detachment and the tally must not keep the key
        /// phantom-down. Keys marked hidden from the OS (see
        /// <see cref="PressWasHiddenFromOs"/>) are exempt from the sweep —
        /// only their own up event clears them.
        /// </summary>
        public void Observe(int virtualKey, bool isPress) => _monitor.Locked(() =>
        {
            DropReleasesTheHookMissed();
            if (!IsModifier(virtualKey)) return;
            if (isPress) _heldKeys[virtualKey] = false;
            else _heldKeys.Remove(virtualKey);
            Log.Debug($"observed {NameOf(virtualKey)} {(isPress ? "down" : "up")} → held [{DescribeHeldWithinLock()}]");
        });

        /// <summary>
        /// Marks a modifier the tally already holds as hidden from the OS: Windows
        /// never saw its press, so it reports the key up while it is held. The
        /// sweep in <see cref="Observe"/> then leaves it alone, and only the
        /// key's own up event clears it. A key the tally doesn't hold is ignored.
        /// </summary>
        public void PressWasHiddenFromOs(int virtualKey) => _monitor.Locked(() =>
        {
            if (_heldKeys.ContainsKey(virtualKey))
            {
                _heldKeys[virtualKey] = true;
                Log.Debug($"press hidden from OS: {NameOf(virtualKey)} — tally is now its sole authority until release → held [{DescribeHeldWithinLock()}]");
            }
        });

        /// <summary>
        /// Clears any key the tally still holds that the OS reports up — those
        /// can only be releases the hook never saw (hook detachment). Keys
        /// marked hidden from the OS are skipped; only their own up event
        /// clears them.
        /// </summary>
        private void DropReleasesTheHookMissed()
        {
            List<int>? lost = null;
            foreach (var (key, hiddenHeld) in _heldKeys)
                if (!hiddenHeld && !OsSeesKeyDown(key)) (lost ??= []).Add(key);
            if (lost is null) return;
            foreach (var key in lost)
            {
                _heldKeys.Remove(key);
                Log.Debug($"dropped {NameOf(key)} — held here but the OS reports it up (a release the hook never saw)");
            }
        }

        /// <summary>
        /// Readability names for the tally traces.
        /// </summary>
        private static string NameOf(int virtualKey) => virtualKey switch
        {
            (int)VK.VK_LWIN => "LWin",
            (int)VK.VK_RWIN => "RWin",
            (int)VK.VK_CONTROL => "Ctrl",
            (int)VK.VK_LCONTROL => "LCtrl",
            (int)VK.VK_RCONTROL => "RCtrl",
            (int)VK.VK_MENU => "Alt",
            (int)VK.VK_LMENU => "LAlt",
            (int)VK.VK_RMENU => "RAlt",
            (int)VK.VK_SHIFT => "Shift",
            (int)VK.VK_LSHIFT => "LShift",
            (int)VK.VK_RSHIFT => "RShift",
            _ => $"vk{virtualKey:X2}",
        };

        /// <summary>
        /// The injectable physical-state read — through <see cref="IInputState.Current"/>,
        /// so the OS-seen-up sweep is testable with a fake provider.
        /// </summary>
        private static bool OsSeesKeyDown(int virtualKey) => IInputState.Current.IsKeyDown(virtualKey);

        /// <summary>
        /// Call only under <see cref="_monitor"/>: held keys by name, starred while
        /// hidden from the OS.
        /// </summary>
        private string DescribeHeldWithinLock() => _heldKeys.Count == 0
            ? ""
            : string.Join(" ", _heldKeys.Select(it => NameOf(it.Key) + (it.Value ? "*" : "")));

        /// <summary>
        /// Whether <paramref name="virtualKey"/> is a modifier key, side-agnostic
        /// or side-specific.
        /// </summary>
        private static bool IsModifier(int virtualKey)
            => virtualKey is (int)VK.VK_SHIFT or (int)VK.VK_CONTROL or (int)VK.VK_MENU
                          or (int)VK.VK_LWIN or (int)VK.VK_RWIN
                          or (int)VK.VK_LSHIFT or (int)VK.VK_RSHIFT or (int)VK.VK_LCONTROL
                          or (int)VK.VK_RCONTROL or (int)VK.VK_LMENU or (int)VK.VK_RMENU;

        /// <summary>
        /// Key → hidden-from-OS marker (true = only its own up event clears it, and
        /// the sweep above exempts it). Guarded by <see cref="_monitor"/>.
        /// </summary>
        private readonly Dictionary<int, bool> _heldKeys = [];

        private static readonly ILogger Log = CompzeLogger.For<HeldModifierKeys>();
    }
}
