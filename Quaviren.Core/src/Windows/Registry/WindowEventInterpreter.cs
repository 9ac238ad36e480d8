using Compze.Abstractions.Tessaging.Public;
using Quaviren.WindowsSubstrate.Abstractions.Events.Windows;
using Quaviren.Events;
using Quaviren.Events.Windows;
using Quaviren.Core.EventsEX;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Quaviren.WindowsShellFacade.WindowHandles;

namespace Quaviren.Core.Windows.Registry;

/// <summary>
///     Translates the substrate's raw window findings into cross-process <see cref="WindowEvent" /> events and publishes them
///     on the <see cref="EventBus" />, so nothing downstream sees a raw finding.
///     <para>
///         A <see cref="IWinEventReport.LocationChanged" /> report is compared against the window's last observed bounds and
///         placement: a placement TRANSITION (maximize/restore/arrange) publishes as its own event, otherwise the report publishes
///         <see cref="WindowEvent.Moved" />, <see cref="WindowEvent.Resized" />, or <see cref="WindowEvent.MovedAndResized" /> when
///         both changed.
///     </para>
/// </summary>
public sealed class WindowEventInterpreter : IDisposable
{
    private readonly EventBus _eventBus;
    private readonly WindowRegistry _windowRegistry;

    private readonly IDisposable _subscription;

    /// <summary>
    ///     The bounds and placement each window was last seen to have, cached at <see cref="IWinEventReport.Created" />, updated at every
    ///     subsequent <see cref="IWinEventReport.LocationChanged" /> / <see cref="IWinEventReport.MinimizeStarted" /> /
    ///     <see cref="IWinEventReport.MinimizeEnded" />, and removed when <see cref="IWinEventReport.Destroyed" /> arrives.
    /// </summary>
    private readonly Dictionary<WindowHandle, WindowTracking> _lastKnown = new();

    public WindowEventInterpreter(EventBus eventBus, WindowRegistry windowRegistry)
    {
        _eventBus = eventBus;
        _windowRegistry = windowRegistry;
        _subscription = eventBus.Subscribe()
            .For<IWinEventReport.Created>(OnCreated)
            .For<IWinEventReport.Destroyed>(OnDestroyed)
            .For<IWinEventReport.LocationChanged>(OnLocationChanged)
            .For<IWinEventReport.MinimizeStarted>(OnMinimizeStarted)
            .For<IWinEventReport.MinimizeEnded>(OnMinimizeEnded)
            .For<IWinEventReport.Cloaked>(OnCloaked)
            .For<IWinEventReport.Uncloaked>(OnUncloaked);
    }

    public void Dispose() => _subscription.Dispose();

    private void OnCreated(IWinEventReport.Created report)
    {
        // Creation, destruction and cloak changes alter which windows the registry holds, so its
        // cached view is invalidated before the event goes out.
        _windowRegistry.Invalidate();
        // The baseline is recorded at creation, so the first location report compares against the
        // created bounds rather than being skipped as unobserved.
        _lastKnown[report.Window] = new WindowTracking(report.Bounds, PlacementOf(report.Window));
        _eventBus.Publish(new WindowEvent.Created(report.Window, report.Bounds));
    }

    private void OnDestroyed(IWinEventReport.Destroyed report)
    {
        _windowRegistry.Invalidate();
        _lastKnown.Remove(report.Window);
        _eventBus.Publish(new WindowEvent.Destroyed(report.Window));
    }

    private void OnLocationChanged(IWinEventReport.LocationChanged report) =>
        PublishPlacementOrGeometryChange(report.Window, report.Bounds);

    private void OnMinimizeStarted(IWinEventReport.MinimizeStarted report)
    {
        // Only a window already tracked is marked minimized; an untracked window still publishes
        // Minimized but gains no entry.
        if (_lastKnown.TryGetValue(report.Window, out WindowTracking existing))
        {
            _lastKnown[report.Window] = existing with { Placement = WindowPlacementState.Minimized };
        }

        _eventBus.Publish(new WindowEvent.Minimized(report.Window));
    }

    private void OnMinimizeEnded(IWinEventReport.MinimizeEnded report)
    {
        // Reported as an unminimize carrying the placement the window restores to, rather than through the
        // placement-or-geometry branch.
        WindowPlacementState placement = PlacementOf(report.Window);
        // The tracking entry is refreshed only when the bounds read succeeds; otherwise the old
        // entry, still marked minimized, suppresses the next location report.
        if (report.Window.TryBounds(out ScreenRect bounds))
        {
            _lastKnown[report.Window] = new WindowTracking(bounds, placement);
        }

        _eventBus.Publish(new WindowEvent.Unminimized(report.Window, placement));
    }

    private void OnCloaked(IWinEventReport.Cloaked report)
    {
        _windowRegistry.Invalidate();
        _eventBus.Publish(new WindowEvent.Cloaked(report.Window));
    }

    private void OnUncloaked(IWinEventReport.Uncloaked report)
    {
        _windowRegistry.Invalidate();
        _eventBus.Publish(new WindowEvent.Uncloaked(report.Window));
    }

    /// <summary>
    ///     Decides whether a location-changed notification publishes as a placement transition or as a plain move/resize, from
    ///     the window's live placement and the notification's bounds, compared against the window's LAST OBSERVED placement/bounds.
    ///     A minimized window publishes nothing here, and nothing is published for a window whose last observed placement was
    ///     minimized or that was never observed; in every non-minimized case the observation is recorded.
    /// </summary>
    private void PublishPlacementOrGeometryChange(WindowHandle window, ScreenRect bounds)
    {
        WindowPlacementState placement = PlacementOf(window);
        // While minimized the reported bounds are not the window's real geometry, so nothing is
        // published or recorded.
        if (placement is WindowPlacementState.Minimized)
        {
            return;
        }

        // A window coming back from minimized, or never seen, has no usable baseline; the report
        // only records a baseline and publishes nothing.
        if (_lastKnown.TryGetValue(window, out WindowTracking tracking) && tracking.Placement is not WindowPlacementState.Minimized)
        {
            // A placement transition publishes in place of move/resize, even when the bounds also
            // changed.
            if (placement != tracking.Placement)
            {
                PublishPlacementChange(window, placement, bounds);
            }
            else
            {
                PublishGeometryChange(window, tracking.Bounds, bounds);
            }
        }

        // Recorded in every non-minimized case, including the first sighting, so the next report
        // has a baseline.
        _lastKnown[window] = new WindowTracking(bounds, placement);
    }

    /// <summary>
    ///     Publishes one of the three placement-change events. A <see cref="WindowPlacementState.Minimized" /> placement never
    ///     reaches here — minimizing is published from the minimize reports.
    /// </summary>
    private void PublishPlacementChange(WindowHandle window, WindowPlacementState placement, ScreenRect bounds)
    {
        _eventBus.Publish(placement switch
        {
            WindowPlacementState.Maximized => new WindowEvent.Maximized(window, bounds),
            WindowPlacementState.Arranged => new WindowEvent.Arranged(window, bounds),
            WindowPlacementState.Normal => new WindowEvent.Restored(window, bounds),
            _ => throw new ArgumentOutOfRangeException(nameof(placement), placement, "Minimized is reached through the minimize reports, never as a placement change here"),
        });
    }

    /// <summary>
    ///     Publishes exactly one of move/resize (or combines both into a single <see cref="WindowEvent.MovedAndResized" />) based
    ///     ONLY on this one notification's own bounds vs the window's last-observed bounds.
    /// </summary>
    private void PublishGeometryChange(WindowHandle window, ScreenRect previous, ScreenRect bounds)
    {
        // Example: previous at (10,10) size 800x600 and new at (10,10) size 1024x600 gives resized
        // only, publishing Resized with 1024x600.
        var moved = bounds.TopLeft != previous.TopLeft;
        var resized = bounds.Size != previous.Size;

        // Identical bounds publish nothing, so a report without any real change stays silent.
        if (moved && resized)
        {
            _eventBus.Publish(new WindowEvent.MovedAndResized(window, bounds));
        }
        else if (moved)
        {
            _eventBus.Publish(new WindowEvent.Moved(window, bounds.TopLeft));
        }
        else if (resized)
        {
            _eventBus.Publish(new WindowEvent.Resized(window, bounds.Size));
        }
    }

    private static WindowPlacementState PlacementOf(WindowHandle window) =>
        window.IsMinimized ? WindowPlacementState.Minimized : window.IsMaximized ? WindowPlacementState.Maximized : window.IsArranged ? WindowPlacementState.Arranged : WindowPlacementState.Normal;

    /// <summary>
    ///     One window's LAST OBSERVED tracking state, compared against by every <see cref="PublishPlacementOrGeometryChange" /> call.
    /// </summary>
    private readonly record struct WindowTracking(ScreenRect Bounds, WindowPlacementState Placement);
}
