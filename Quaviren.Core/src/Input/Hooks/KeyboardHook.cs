using System;
using static Vanara.PInvoke.User32;
using Quaviren.Foundation;
using Quaviren.WindowsSubstrate.Abstractions.Input;

namespace Quaviren.Core.Input.Hooks
{
    /// <summary>
    /// A low-level keyboard hook: each raw stroke becomes a <see cref="KeyStroke"/>
    /// carrying the key itself and the modifiers held at that moment, as tracked by
    /// <see cref="HeldModifierKeys"/>. The handler's answer decides whether the stroke
    /// is swallowed; a swallowed press never reached the OS, so it is marked hidden
    /// from the OS and the tally keeps it until its own release.
    /// </summary>
    public sealed class KeyboardHook : IDisposable
    {
        public HeldModifierKeys HeldModifiers => _heldModifiers;

        private readonly Func<KeyStroke, bool> _onStroke;
        private readonly IDisposable _hook;
        private readonly HeldModifierKeys _heldModifiers = new();

        /// <summary>
        /// Installs the hook on <paramref name="inputHookThread"/>; every stroke goes to
        /// <paramref name="onStroke"/>, which returns true to swallow it.
        /// </summary>
        public KeyboardHook(
            Func<KeyStroke, bool> onStroke,
            InputHookThread inputHookThread,
            ILowLevelInputHooks inputHooks)
        {
            _onStroke = onStroke;
            _hook = inputHooks.InstallKeyboardHook(inputHookThread, StrokeReceived);
        }

        /// <summary>
        /// Hands the stroke to the handler. When the handler swallows it, a press is
        /// marked hidden from the OS so the tally honors its own later release.
        /// </summary>
        private bool StrokeReceived(RawKeyStroke raw)
        {
            if (!_onStroke(StrokeFrom(raw))) return false;
            // A swallowed press never reached Windows: the tally keeps the key until
            // its own up event, even though the OS reports it up.
            if (raw.IsPress) _heldModifiers.PressWasHiddenFromOs(raw.VirtualKey);
            return true;
        }

        private KeyStroke StrokeFrom(RawKeyStroke raw)
        {
            _heldModifiers.Observe(raw.VirtualKey, raw.IsPress);
            return new(raw.VirtualKey, _heldModifiers.Held, raw.IsPress, raw.IsInjected);
        }

        public void Dispose() => _hook.Dispose();
    }
}
