using System;
using System.Diagnostics;
using System.Threading;
using Compze.Internals.Logging;
using Quaviren.Core.Threading;
using Quaviren.Core.Windows.Registry.Managed;
using Quaviren.WindowsShellFacade.Windows.Universal;
using Quaviren.WindowsShellFacade.Windows.Universal.Positionable;
using Quaviren.WindowsShellFacade.Windows.Universal.Resizable;
using Quaviren.WindowsSubstrate.Abstractions.Input.Injection;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;

namespace Quaviren.WindowManagement.Snapping;

/// <summary>
/// One native snap, run on a worker. It brings the window to the foreground, routes it to the
/// target as <see cref="ShellSnapKeystroke"/>s and checks that it landed, retrying a few times.
/// If the window never becomes the foreground window, the attempt is abandoned, because the shell
/// chords act on the foreground window.
/// </summary>
internal readonly record struct RequestedShellSnap(
    /// <summary>The window to snap.</summary>
    IManagedWindow Window,

    /// <summary>The zone to land the window in.</summary>
    SnapZone Target,

    /// <summary>Called on the UI thread once this snap has settled (<c>null</c> if no one is following).</summary>
    Action? OnSettled,

    /// <summary>
    /// Switch to the window's own desktop and reveal it. Null when the window already is in the
    /// foreground.
    /// </summary>
    Action? BringItsDesktopToTheFront,

    /// <summary>Suppression held while the snap is performed</summary>
    WindowSnapsuggestionsSuppressor SnapSuggestionsSuppressor,

    /// <summary>Posts the chords</summary>
    IInputInjector Injector,

    /// <summary>The UI thread: where the desktop is brought forward, failures are rethrown and the settle is posted</summary>
    IUiThread UiThread)
{
    /// <summary>
    /// Five attempts, each waiting up to 500 ms for the foreground and 500 ms for the zone, so a
    /// snap that never lands holds its worker for roughly 5 s plus the time spent injecting chords.
    /// </summary>
    private const int MaxAttempts = 5;
    private const int ForegroundTimeoutMs = 500;
    private const int ForegroundPollMs = 10;
    private const int ZoneVerifyTimeoutMs = 500;
    private const int ZoneVerifyPollMs = 20;

    private static readonly ILogger Log = CompzeLogger.For(typeof(RequestedShellSnap));

    /// <summary>Carries the snap out, then hops back for the settle. A snap failure is rethrown on the UI thread rather than being left on the worker.</summary>
    public void PerformLoudly()
    {
        try
        {
            Perform();
        }
        catch (Exception exception)
        {
            // The exception is handed to the UI thread instead of escaping the worker, and the
            // finally block below still runs afterwards.
            this.UiThread.RethrowLoudly(exception, "A native snap failed on its worker.");
        }
        finally
        {
            if (this.OnSettled is not null)
            {
                // Posted after success, abandonment and failure alike, so a follower always learns
                // that the snap has settled.
                this.UiThread.Post(this.OnSettled);
            }
        }
    }

    private void Perform()
    {
        // The maps picture the whole-area cell of a window that already fills it as a centred floating window
        // (HalvesAndQuartersMap.PictureOf), which no shell chord gives: the window is restored to that rectangle.
        if (this.Target == SnapZone.Maximized && this.Window.IsMaximized)
        {
            this.Window.SetNormalBounds(ManagedWindow.CenteredFloatingRectIn(VirtualScreen.Current.MonitorOf(this.Window.Bounds).WorkArea));
            return;
        }

        // The suppression spans the desktop switch and every attempt, and it is released on each
        // return path.
        using (this.SnapSuggestionsSuppressor.Suppress())
        {
            if (this.BringItsDesktopToTheFront is not null)
            {
                // This runs once, before the attempts; a retry only asks for the foreground again.
                this.UiThread.Run(this.BringItsDesktopToTheFront);
            }

            for (int attemptIndex = 0; attemptIndex < MaxAttempts; attemptIndex++)
            {
                // Checked again on every attempt, because each retry's chords also need this
                // window in front.
                if (!this.TookForeground())
                {
                    Log.Warning(
                        $"native snap abandoned: '{this.Window.Title}' never became the foreground window, "
                            + $"and the shell chords act on the foreground");
                    return;
                }

                this.InjectRouteToTarget();
                if (this.SettledIntoTarget())
                {
                    Log.Debug($"Successfully reached: {this.Target}");
                    return;
                }

                Log.Warning($"FAILED TO REACH ZONE retrying: {this.Target}");
            }

            Log.Warning($"FINAL FAILURE: {this.Target}");
        }
    }

    /// <summary>
    /// Asks the window to take the foreground, then waits for it to get there, because the shell's
    /// chords are delivered to the foreground window. True once this window is in front.
    /// </summary>
    private bool TookForeground()
    {
        this.Window.StartBringToForeground();

        // Copied to a local because a lambda inside a struct cannot capture this.
        IManagedWindow window = this.Window;
        return PollUntil(() => window.IsForeground, ForegroundTimeoutMs, pollEveryMs: ForegroundPollMs);
    }

    /// <summary>
    /// Establishes the window's current zone, then routes it to the target by keystrokes.
    /// </summary>
    private void InjectRouteToTarget()
    {
        // Read again on every attempt, so a retry routes from wherever the previous chords left
        // the window.
        SnapZone started = this.EstablishedStartingZone();
        Log.Debug($"Switching snap zone from {started} to {this.Target}");

        SnapZoneRoute route = SnapZoneRouter.RouteBetween(started, this.Target);
        foreach (ShellSnapKeystroke keystroke in route.Keystrokes)
        {
            keystroke.Inject(this.Injector);
        }
    }

    /// <summary>
    /// The zone the window reports, or, when it reports none, <c>Maximized</c> after maximizing the
    /// window, so that every route starts from a known zone.
    /// </summary>
    private SnapZone EstablishedStartingZone()
    {
        SnapZone? reported = this.Window.CurrentSnapZone;
        if (reported is not null)
        {
            return reported.Value;
        }

        // A window that reports no zone is maximized first, so the router always gets a known
        // starting point.
        this.Window.Maximize();

        return SnapZone.Maximized;
    }

    /// <summary>
    /// Whether the chords landed the window inside the wanted zone. The zone is read repeatedly
    /// until it matches the verification zone of the target or the settle time runs out, since the
    /// window may still be moving when first read.
    /// </summary>
    private bool SettledIntoTarget()
    {
        IManagedWindow window = this.Window;
        SnapZone target = this.Target.VerificationZone;

        return PollUntil(
            () => Reached(window.CurrentSnapZone, target),
            ZoneVerifyTimeoutMs,
            pollEveryMs: ZoneVerifyPollMs
        );
    }

    /// <summary>True once the current zone is the wanted one; a vertically maximized target also accepts <c>Maximized</c> or <c>LeftEdge</c>.</summary>
    private static bool Reached(SnapZone? current, SnapZone target)
    {
        return current == target
            || (target == SnapZone.VerticallyMaximized && current is SnapZone.Maximized or SnapZone.LeftEdge);
    }

    /// <summary>
    /// Polls <paramref name="condition"/> until it holds or <paramref name="timeoutMs"/> passes, and
    /// reads it once more after so an answer that lands exactly at the line is not thrown away.
    /// </summary>
    private static bool PollUntil(Func<bool> condition, int timeoutMs, int pollEveryMs)
    {
        // TickCount64 does not wrap in practice, so the deadline comparison holds for any uptime.
        // For example, a 500 ms timeout polled every 20 ms gives about 25 reads.
        long deadline = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            if (condition())
            {
                return true;
            }

            Thread.Sleep(pollEveryMs);
        }

        // This also guarantees at least one read when timeoutMs is zero or negative.
        return condition();
    }
}
