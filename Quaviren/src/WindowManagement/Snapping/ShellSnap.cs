using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Quaviren.Core.Threading;
using Quaviren.Core.Windows.Registry.Managed;
using Quaviren.Foundation;
using Quaviren.Input;
using Quaviren.WindowsSubstrate.Abstractions.Input;
using Quaviren.WindowsSubstrate.Abstractions.Input.Injection;
using Quaviren.WindowsShellFacade.Windows.Universal;
using Compze.Internals.Logging;

namespace Quaviren.WindowManagement.Snapping;

/// <summary>Performs the shell's own keyboard snap on a managed window by injecting a <see cref="ShellSnapKeystroke"/> sequence.
/// <para>
/// Each request waits until no modifier is physically held any more, so that the injected keys do not mix with the user's own presses. Requests are then performed one after the other on a dedicated worker, in the order in which they became ready.
/// </para>
/// </summary>
internal sealed class ShellSnap {
    private static readonly ILogger Log = CompzeLogger.For<ShellSnap>();

    private readonly InputHookThread _inputHookThread;
    private readonly PhysicallyHeldModifiers _physicallyHeldModifiers;
    private readonly WindowSnapsuggestionsSuppressor _windowSnapSuggestionsSuppressor;
    private readonly IInputInjector _inputInjector;
    private readonly IUiThread _uiThread;

    /// <summary>
    /// Requests parked until every modifier is physically up. Touched only by Request and
    /// RunOnceChordIsReleased, which the UI thread runs, so it takes no lock.
    /// </summary>
    private readonly List<RequestedShellSnap> _waitingForChordRelease = [];

    /// <summary>
    /// Tail of the chain of performed snaps. Each ready request is chained after the previous one,
    /// so snaps never overlap and run in the order they were queued.
    /// </summary>
    private Task _worker = Task.CompletedTask;

    public ShellSnap(InputHookThread inputHookThread, PhysicallyHeldModifiers physicallyHeldModifiers, WindowSnapsuggestionsSuppressor windowSnapSuggestionsSuppressor, IInputInjector inputInjector, IUiThread uiThread) {
        _inputHookThread = inputHookThread;
        _physicallyHeldModifiers = physicallyHeldModifiers;
        _windowSnapSuggestionsSuppressor = windowSnapSuggestionsSuppressor;
        _inputInjector = inputInjector;
        _uiThread = uiThread;
    }

    /// <summary>Gate an already-decided shell snap of <paramref name="window"/> to <paramref name="target"/> behind the chord having been released, then perform it on the worker. A newer request for the same window replaces one that is still waiting.</summary>
    ///<param name="window">The window to snap.</param>
    ///<param name="target">The snap zone to snap <paramref name="window"/> to.</param>
    ///<param name="onSettled">Optional callback handed on to the performed snap.</param>
    ///<param name="bringItsDesktopToTheFront">Optional callback handed on to the performed snap.</param>
    public void Request(IManagedWindow window, SnapZone target, Action? onSettled = null, Action? bringItsDesktopToTheFront = null) {
        _waitingForChordRelease.RemoveAll(waiting => waiting.Window.Handle == window.Handle); // A fresh chord supersedes an older one still waiting on its own release: the very release about to arrive is the one the newest chord waits on.
        // Added after the removal above, so a window has at most one waiting request and it is
        // always the newest.
        _waitingForChordRelease.Add(new(window, target, onSettled, bringItsDesktopToTheFront, _windowSnapSuggestionsSuppressor, _inputInjector, _uiThread));
        // Checked at once as well: if no modifier is held now, no release is coming to start the
        // request.
        RunOnceChordIsReleased();
    }

    /// <summary>Notify that a key may just have been released, so that a request waiting for its chord's release may start. Deferred on the <see cref="InputHookThread"/>, then checked on the UI thread.</summary>
    public void NotifyKeyReleased() => _inputHookThread.Defer(() => _uiThread.Post(RunOnceChordIsReleased));

    /// <summary>Queue every waiting request on the worker, provided no modifier is still physically held.</summary>
    private void RunOnceChordIsReleased() {
        // Returning early keeps a bare key release from logging anything.
        if (_waitingForChordRelease.Count == 0) return;

        // Any held modifier keeps the gate shut. The next NotifyKeyReleased checks it again, and
        // nothing is dropped meanwhile.
        if (_physicallyHeldModifiers.Any) {
            Log.Debug($"snap release gate closed: {_waitingForChordRelease.Count} waiting, a modifier is still held ({_physicallyHeldModifiers.Current})");
            return;
        }

        Log.Debug($"snap release gate open: injecting {_waitingForChordRelease.Count} queued snap(s)");

        foreach (var ready in _waitingForChordRelease) {
            // ContinueWith runs even when the previous task faulted, so one failed snap does not
            // stop later ones. TaskScheduler.Default moves the injection and its sleeps off the UI
            // thread. Capturing `ready`, the foreach variable, gives each closure its own request.
            _worker = _worker.ContinueWith(_ => ready.PerformLoudly(), TaskScheduler.Default);
        }

        // Cleared only after everything is queued, since the loop above enumerates this list.
        _waitingForChordRelease.Clear();
    }
}

/// <summary>One keystroke of a shell snap sequence, followed by a short pause after it is injected.</summary>
internal sealed class ShellSnapKeystroke {
    /// <summary>
    /// With this pause, a three-key sequence blocks the worker for at least 45 ms.
    /// </summary>
    private const int AfterEachKeystrokeMs = 15;
    private const ushort VkLeftWindows = 0x5B;
    private const ushort VkLeftShift = 0xA0;
    private const ushort VkLeftAlt = 0xA4;
    private const ushort VkLeftArrow = 0x25;
    private const ushort VkUpArrow = 0x26;
    private const ushort VkRightArrow = 0x27;
    private const ushort VkDownArrow = 0x28;

    public static readonly ShellSnapKeystroke WinPress = Press("Win down", VkLeftWindows);
    public static readonly ShellSnapKeystroke WinRelease = Release("Win up", VkLeftWindows);
    public static readonly ShellSnapKeystroke AltPress = Press("Alt down", VkLeftAlt);
    public static readonly ShellSnapKeystroke AltRelease = Release("Alt up", VkLeftAlt);
    public static readonly ShellSnapKeystroke ShiftPress = Press("Shift down", VkLeftShift);
    public static readonly ShellSnapKeystroke ShiftRelease = Release("Shift up", VkLeftShift);
    public static readonly ShellSnapKeystroke Left = TapArrow("Left", VkLeftArrow);
    public static readonly ShellSnapKeystroke Right = TapArrow("Right", VkRightArrow);
    public static readonly ShellSnapKeystroke Up = TapArrow("Up", VkUpArrow);
    public static readonly ShellSnapKeystroke Down = TapArrow("Down", VkDownArrow);

    private readonly string _name;
    private readonly Action<IInputInjector> _inject;

    private ShellSnapKeystroke(string name, Action<IInputInjector> inject) {
        _name = name;
        _inject = inject;
    }

    /// <summary>
    /// Modifiers are sent as plain keys (false), while arrows are sent as taps with true. Keep this
    /// flag per key when adding keystrokes.
    /// </summary>
    private static ShellSnapKeystroke Press(string name, ushort virtualKey) => new(name, injector => injector.Press(virtualKey, false));
    private static ShellSnapKeystroke Release(string name, ushort virtualKey) => new(name, injector => injector.Release(virtualKey, false));
    private static ShellSnapKeystroke TapArrow(string name, ushort virtualKey) => new(name, injector => injector.Tap(virtualKey, true));

    /// <summary>
    /// Runs on the worker thread, so the blocking sleep never stalls the UI.
    /// </summary>
    public void Inject(IInputInjector injector) {
        _inject(injector);
        Thread.Sleep(AfterEachKeystrokeMs);
    }

    public override string ToString() => _name;
}
