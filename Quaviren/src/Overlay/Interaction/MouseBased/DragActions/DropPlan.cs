using System.Linq;
using Quaviren.Core.Windows.Registry.Managed;
using Quaviren.Desktops;
using Quaviren.WindowManagement.Snapping;
using Quaviren.WindowsShellFacade.Windows.Universal;
using Quaviren.WindowsShellFacade.Windows.Universal.Positionable;
using Quaviren.WindowsShellFacade.Windows.Universal.Resizable;
using Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace;
using Monitor = Quaviren.WindowsSubstrate.Abstractions.VirtualScreenSpace.Monitor;

namespace Quaviren.Overlay.Interaction.MouseBased.DragActions;

/// What the user asked with the grab and the release: which windows ride off the source and
/// where they rest. Computing the plan touches no window, so a drop enters the grid and the
/// OS exactly once - in <see cref="MoveWindows"/>.
internal sealed partial class DropPlan
{
    private readonly DesktopDrop _desktopDrop;
    private readonly Desktop _sourceDesktop;
    private readonly Desktop _targetDesktop;

    private readonly Monitor _dragStartedAtMonitor;
    private readonly Monitor _dragEndedAtMonitor;

    private readonly DropRelocation _movingOut;
    private readonly DropRelocation _movingBack;

    public DropPlan(DesktopDrop desktopDrop, Desktop sourceDesktop, Desktop targetDesktop, VirtualScreen screen)
    {
        _desktopDrop = desktopDrop;
        _sourceDesktop = sourceDesktop;
        _targetDesktop = targetDesktop;

        // Both monitors are resolved from the drag's own grab and release points, so a drag within
        // one monitor yields the same monitor twice and no gather happens.
        _dragStartedAtMonitor = screen.MonitorAt(desktopDrop.GrabbedAt);
        _dragEndedAtMonitor = screen.MonitorAt(desktopDrop.ReleasedAt);

        // Only the outgoing half gathers onto the release monitor; its windows are read off the
        // source at the monitor where the grab began.
        _movingOut = new DropRelocation(
            desktopDrop.Unit.RidingFrom(sourceDesktop, _dragStartedAtMonitor),
            from: sourceDesktop,
            to: targetDesktop,
            gatherOnto: GathersOntoDestinationMonitor ? _dragEndedAtMonitor : null,
            screen);
        // Without a swap this half carries an empty list, so its Run only brings nothing to front
        // and repositions nothing, and returns false.
        _movingBack = new DropRelocation(
            desktopDrop.Swap ? desktopDrop.Unit.RidingFrom(targetDesktop, _dragEndedAtMonitor) : [],
            from: targetDesktop,
            to: sourceDesktop,
            gatherOnto: GathersOntoDestinationMonitor ? _dragStartedAtMonitor : null,
            screen);
    }

    /// Where each group settles: the outgoing one on the destination desktop, the swapped back
    /// one on the source, displaced the opposite way.
    public DropOutcome Outcome => new(
        Target: new DropArrivals(_movingOut.Windows, SettleDisplacement),
        Source: new DropArrivals(_movingBack.Windows, SettleDisplacement.Negated()));

    /// Carries out both halves, returning whether any window changed because of it. Nothing is
    /// redistributed: every window stays where its own drag left it, and the gather onto the
    /// destination monitor is each dragged group's own pull.
    public bool MoveWindows() => _movingOut.Run() | _movingBack.Run();

    /// Dragged across monitors, on either desktop.
    private bool DraggedCrossedMonitors => _dragStartedAtMonitor != _dragEndedAtMonitor;

    /// The whole desktop is an atom: its windows keep their relations and are carried as a
    /// group. A monitor's panel is a subset with none of its own, so its windows keep their
    /// actual monitors - unless the release crossed the split, in which case they land there.
    private bool GathersOntoDestinationMonitor => _desktopDrop.Unit.RidesSubset && DraggedCrossedMonitors;
}

/// One half of a drop: the windows a single drag lifted off its source, and what carrying them
/// onto the other desktop takes.
internal sealed class DropRelocation
{
    private readonly Desktop _from;
    private readonly Desktop _to;
    private readonly Monitor? _gatherOnto;
    private readonly VirtualScreen _screen;

    /// The windows this drag lifted off its source and landed on the destination.
    public IReadOnlyList<ManagedWindow> Windows { get; }

    public DropRelocation(
        IReadOnlyList<ManagedWindow> windows, Desktop from, Desktop to, Monitor? gatherOnto,
        VirtualScreen screen)
    {
        Windows = windows;
        _from = from;
        _to = to;
        _gatherOnto = gatherOnto;
        _screen = screen;
    }

    /// Whether this half moves between desktops; a drop within one desktop only repositions.
    private bool CrossesDesktops => _to.Id != _from.Id;

    /// Carries out this half, returning whether any window changed because of it.
    public bool Run()
    {
        // Desktop membership changes before any reposition, so the windows are already on the
        // destination desktop when they are moved on screen.
        if (CrossesDesktops)
            _to.MoveHere(Windows);

        // Runs even within one desktop: a same-desktop drop across monitors still gathers its
        // windows.
        var repositioned = RepositionOntoDestinationMonitor();

        if (CrossesDesktops)
        {
            // Z-order last: the moves above spill onto other desktops and must not leave this
            // drag's windows buried under ones that followed it there.
            _to.BringToFront(Windows);
        }

        return repositioned;
    }

    /// Gathers the windows this drag moved onto the monitor it hands them to, if any.
    private bool RepositionOntoDestinationMonitor()
    {
        // No gather monitor means windows keep their own monitors; nothing is reported as changed.
        if (_gatherOnto is not { } destination)
            return false;

        var repositioned = false;

        foreach (var window in Windows)
            repositioned |= PullOnto(window, destination);

        return repositioned;
    }

    private bool PullOnto(ManagedWindow window, Monitor destination)
    {
        // The source monitor is taken from the window's current bounds, not from the grab point,
        // so each window is translated from wherever it actually sits.
        var translation = new MonitorTranslation(_screen.MonitorOf(window.Bounds), destination);

        if (!window.IsMaximized)
        {
            // Its arranged state grew up on the monitor it is reset away from, and would
            // otherwise pin the restore and the reset back to it on the next enter.
            window.SetBounds(translation.Reposition(window.Bounds));
            window.ShedStaleArrangedState();
            // A restored window's reposition is not reported as a change; only a maximized window
            // moved to another monitor counts.
            return false;
        }
        else
        {
            // A maximized window already on the destination is left as is and reports no change.
            if (translation.SameMonitor)
                return false;

            // Reposition first: maximized work-area size is per monitor.
            window.MoveMaximizedTo(destination);
            return true;
        }
    }
}
