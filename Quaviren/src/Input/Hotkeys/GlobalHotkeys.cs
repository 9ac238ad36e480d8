using System;
using System.Collections.Generic;
using System.Linq;
using Compze.Contracts;
using Compze.Internals.Logging;
using Quaviren.Core.Input.Hooks;
using Quaviren.Core.Threading;
using Quaviren.Diagnostics;
using Quaviren.Settings;
using Quaviren.Telemetry.Analytics;
using Quaviren.Telemetry.Analytics.Events;
using Quaviren.WindowManagement;
using Quaviren.WindowsSubstrate.Abstractions.Input;

namespace Quaviren.Input.Hotkeys;

/// <summary>
/// The application's registry of global hotkeys — chords seen by a low-level
/// keyboard hook ahead of the application that owns the focused window.
/// Actions are registered once and dispatched to the UI thread.
/// <para>
/// Suppression scopes change what a matched chord does. A transparent scope
/// lets every chord pass on untouched. An all-except scope runs only one
/// group's chords and swallows the others. An open-overlay scope does the same
/// and also swallows the Windows keys and the shell's own shortcuts.
/// </para>
/// </summary>
internal sealed class GlobalHotkeys : IDisposable
{
    private readonly KeyboardHook _hook;
    private Suppression? _suppression;
    private readonly AnalyticsEventBus _analyticsEventBus;
    private readonly IUiThread _uiThread;
    private readonly List<Binding> _bindings = [];

    /// <summary>
    /// Installs the hook on the input hook thread. Bindings are registered afterwards. The held
    /// modifiers are read from the hook's own tally from here on, so modifiers the hook swallows
    /// still count as held.
    /// </summary>
    public GlobalHotkeys(InputHookThread inputHookThread, PhysicallyHeldModifiers physicallyHeldModifiers, ILowLevelInputHooks inputHooks, AnalyticsEventBus analyticsEventBus, IUiThread uiThread)
    {
        _analyticsEventBus = analyticsEventBus;
        _uiThread = uiThread;
        _hook = new KeyboardHook(Dispatch, inputHookThread, inputHooks);
        physicallyHeldModifiers.SeeThroughSwallowedModifierKeys(_hook.HeldModifiers);
    }

    /// <summary>
    /// Binds a chord. Registering the same chord twice throws — a clash is a bug
    /// rather than a state.
    /// </summary>
    public void Register(KeyChord chord, GlobalHotkeyGroup group, IAnalyticsEvent pressed, Action action)
    {
        // An unbound chord is ignored instead of registered, so it never matches any stroke.
        if (!chord.IsBound) return;

        // Equality is by chord only; the group plays no part, so the same chord cannot sit in two
        // groups.
        if (_bindings.Any(it => it.Chord == chord))
            throw new InvalidOperationException($"Chord {chord} is already bound to another action.");

        _bindings.Add(new Binding(chord, group, pressed, action));
    }

    /// <summary>Drops every binding.</summary>
    public void Clear() => _bindings.Clear();

    /// <summary>
    /// Silences the interception until the returned scope is disposed — every
    /// chord reaches the focused window untouched.
    /// </summary>
    public IDisposable SuspendInterception() => Begin(new Suppression.Transparent());

    /// <summary>
    /// Runs only <paramref name="liveGroup"/>'s bindings and swallows every other
    /// matched chord until the returned scope is disposed.
    /// </summary>
    public IDisposable SuppressAllExcept(GlobalHotkeyGroup liveGroup)
        => Begin(new Suppression.AllExcept(liveGroup));

    /// <summary>
    /// The modal contract of an open overlay: chords in <paramref name="toggleGroup"/>
    /// still fire, every other matched chord is swallowed, and so are the Windows
    /// keys and the shell's own shortcuts.
    /// </summary>
    public IDisposable SuppressForOpenOverlay(GlobalHotkeyGroup toggleGroup)
        => Begin(new Suppression.OverlayModal(toggleGroup));

    private IDisposable Begin(Suppression suppression)
    {
        // Scopes do not nest: only one suppression may be active at a time.
        PipeAssert.True(_suppression is null);
        _suppression = suppression;
        return new Scope(this, suppression);
    }

    /// <summary>
    /// The hook callback. Resolves each stroke into a decision and keeps the
    /// callback quick — the actions themselves are deferred, since a handler
    /// that blocked here would stall the OS's input queue.
    /// </summary>
    private bool Dispatch(KeyStroke stroke)
    {
        // Only presses are matched, so a chord's release always reaches the foreground window
        // unless a scope swallows it as a foreign key.
        if (stroke.IsPress)
            foreach (var binding in _bindings)
                if (stroke.Matches(binding.Chord))
                    return Respond(binding);

        // Strokes that matched no binding, and every release, go only to the active scope; with no
        // scope they always pass on.
        return _suppression?.SwallowsForeignKey(stroke) ?? false;
    }

    /// <summary>
    /// What a matched chord does under the current suppression: passes on,
    /// is swallowed, or runs and is swallowed.
    /// </summary>
    private bool Respond(Binding binding)
    {
        // With no scope active every matched chord runs and is swallowed.
        var response = _suppression?.ResponseFor(binding.Group) ?? Response.RunAndSuppress;
        if (response is Response.PassThrough) return false;

        if (response is Response.RunAndSuppress)
            RunDeferred(binding);

        return true;
    }

    /// <summary>
    /// Posts the action to the UI queue, logging the wait between the press and the
    /// handler.
    /// </summary>
    private void RunDeferred(Binding binding)
    {
        var pressed = TimingMark.Now;
        // The timestamp is taken inside the hook callback, so the logged wait covers only the time
        // spent queued on the UI thread.
        _uiThread.Post(() =>
        {
            var queueWaitMs = pressed.Elapsed.TotalMilliseconds;
            Log.Info($"global hotkey {binding.Chord}: dispatch queue wait (press → handler): {queueWaitMs:F1}ms");
            _analyticsEventBus.Publish(binding.Pressed);
            binding.Action();
        });
    }

    public void Dispose() => _hook.Dispose();

    private static readonly ILogger Log = CompzeLogger.For<GlobalHotkeys>();

    private readonly record struct Binding(KeyChord Chord, GlobalHotkeyGroup Group, IAnalyticsEvent Pressed, Action Action);

    /// <summary>What the interception does with a key beyond matching chords.</summary>
    private abstract class Suppression
    {
        /// <summary>Whether the interception runs <paramref name="group"/>'s actions, and whether they suppress for all other applications.</summary>
        public abstract Response ResponseFor(GlobalHotkeyGroup group);

        /// <summary>Whether a stroke that matched no binding is swallowed before it reaches the foreground window.</summary>
        public virtual bool SwallowsForeignKey(KeyStroke stroke) => false;

        /// <summary>Hears nothing — chords reach their applications untouched.</summary>
        public sealed class Transparent : Suppression
        {
            public override Response ResponseFor(GlobalHotkeyGroup group) => Response.PassThrough;
        }

        /// <summary>
        /// Only the live group's chords fire; every other matched chord is swallowed
        /// rather than delivered to the foreground window.
        /// </summary>
        public class AllExcept(GlobalHotkeyGroup liveGroup) : Suppression
        {
            public override Response ResponseFor(GlobalHotkeyGroup group) =>
                group == liveGroup ? Response.RunAndSuppress : Response.SuppressOnly;
        }

        /// <summary>
        /// Only the toggle group's chords fire, so the overlay can be closed the way
        /// it was opened; every other matched chord is swallowed. The Windows keys
        /// and the shell's own shortcuts are swallowed too, even when unbound,
        /// because the shell acts on them on its own.
        /// </summary>
        public sealed class OverlayModal(GlobalHotkeyGroup toggleGroup) : AllExcept(toggleGroup)
        {
            // Tracks whether each side's press was the one we swallowed.
            private bool _leftWinPressSwallowed;
            private bool _rightWinPressSwallowed;

            public override bool SwallowsForeignKey(KeyStroke stroke)
            {
                // Keys sent through SendInput, the shell snap's own Win+arrow chords among them, are for the shell.
                if (stroke.IsInjected) return false;
                // Any stroke other than a Windows key is swallowed only on a press that forms a
                // shell shortcut; releases of those keys pass on.
                if (!IsWindowsKey(stroke.VirtualKey)) return stroke.IsPress && IsWindowsShellShortcut(stroke);

                return SwallowWindowsKey(stroke);
            }

            /// <summary>
            /// Swallows a release only of the same physical key whose press was swallowed.
            /// Otherwise a Win key pressed before the overlay opened would lose the release
            /// that lets the OS shell drop its latch.
            /// </summary>
            private bool SwallowWindowsKey(KeyStroke stroke)
            {
                // VK_LWIN is the left Windows key; VK_RWIN, the only other value IsWindowsKey admits,
                // is taken as the right one.
                var left = stroke.VirtualKey == VirtualKeyCodes.VK_LWIN;
                var alreadySwallowed = left ? _leftWinPressSwallowed : _rightWinPressSwallowed;
                // Every press is swallowed; a release is swallowed only when the press on that
                // same side was swallowed, and each stroke overwrites the side's flag.
                var swallow = stroke.IsPress || alreadySwallowed;
                if (left) _leftWinPressSwallowed = stroke.IsPress;
                else _rightWinPressSwallowed = stroke.IsPress;
                return swallow;
            }

            /// <summary>
            /// Any stroke with Win held counts, as do Alt with Tab or Escape and Ctrl+Shift+Escape.
            /// </summary>
            private static bool IsWindowsShellShortcut(KeyStroke stroke) =>
                stroke.Modifiers.Win || stroke.Modifiers.Alt && stroke.VirtualKey is 9 or 27 ||
                stroke.Modifiers.Ctrl && stroke.Modifiers.Shift && stroke.VirtualKey is 27;

            private static bool IsWindowsKey(int virtualKey) => virtualKey is >= VirtualKeyCodes.VK_LWIN and <= VirtualKeyCodes.VK_RWIN;
        }
    }

    private sealed class Scope(GlobalHotkeys globalHotkeys, Suppression installed) : IDisposable
    {
        private bool _lifted;

        public void Dispose()
        {
            if (_lifted) return;
            _lifted = true;
            // Clears the field only if this scope's suppression is still the one installed, so a
            // stale scope cannot lift a later one; disposing twice is a no-op.
            if (globalHotkeys._suppression == installed) globalHotkeys._suppression = null;
        }
    }

    private enum Response
    {
        /// <summary>
        /// RunAndSuppress is the default value, matching the response used when no scope is active.
        /// </summary>
        RunAndSuppress = 0,
        SuppressOnly = 1,
        PassThrough = 2,
    }
}
