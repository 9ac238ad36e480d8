using Quaviren.Events;
using Quaviren.Events.Windows;
using Quaviren.Core.Threading;
using Quaviren.WindowsShellFacade.Windows.Universal;
using Quaviren.WindowsShellFacade.WindowHandles;
using Quaviren.WindowsShellFacade.Desktops;
using Quaviren.WindowsSubstrate.Abstractions.Events.Windows;

namespace Quaviren.Core.Windows.Registry;

/// <summary>
///     Publishes <see cref="WindowEvent.DesktopMembershipChanged" /> on the cross-process bus whenever a visible managed
///     window's desktop affinity changes, so every tool process sharing the desktop can update its desktop-gated windows.
/// </summary>
public sealed class DesktopMembershipPublisher : IDisposable
{
    private readonly EventBus _eventBus;
    private readonly WindowRegistry _windowRegistry;
    private readonly IUiThread _uiThread;

    private readonly IDisposable _subscription;

    /// <summary>The affinity each managed window carried at the last announcement; <see langword="null" /> until the first.</summary>
    private Dictionary<WindowHandle, DesktopAffinity>? _announced;

    private bool _diffScheduled;

    public DesktopMembershipPublisher(EventBus eventBus, WindowRegistry windowRegistry, IUiThread uiThread)
    {
        _eventBus = eventBus;
        _windowRegistry = windowRegistry;
        _uiThread = uiThread;

        // These four cover the ways a managed window appears, leaves, or changes its cloaking.
        // Coalesced until the next posted operation: the diff reads OS state, so a burst of reports settles to ONE diff
        // instead of one per report.
        _subscription = eventBus.Subscribe()
            .For<IWinEventReport.Created>(_ => ScheduleDiff())
            .For<IWinEventReport.Destroyed>(_ => ScheduleDiff())
            .For<IWinEventReport.Cloaked>(_ => ScheduleDiff())
            .For<IWinEventReport.Uncloaked>(_ => ScheduleDiff());
    }

    public void Dispose() => _subscription.Dispose();

    private void ScheduleDiff()
    {
        // A diff already posted will read the OS state when it runs, so a further report adds
        // nothing until that post has executed.
        if (_diffScheduled)
        {
            return;
        }

        _diffScheduled = true;
        _uiThread.Post(() =>
        {
            // The flag is cleared before the diff runs, so a report raised during the diff
            // schedules one more pass instead of being dropped.
            _diffScheduled = false;
            PublishMembershipChanges();
        });
    }

    private void PublishMembershipChanges()
    {
        Dictionary<WindowHandle, DesktopAffinity> current = _windowRegistry.VisibleManagedAffinities();
        // Without a prior snapshot every window would count as changed, so the first pass only
        // records the baseline.
        if (_announced == null)
        {
            // The first snapshot initializes WITHOUT announcing.
            _announced = current;
            return;
        }

        // The union of old and new keys covers windows that appeared, vanished or changed
        // affinity; a missing key compares as the default affinity.
        var changed = _announced.Keys.Concat(current.Keys).Distinct()
            .Where(window => _announced.GetValueOrDefault(window) != current.GetValueOrDefault(window))
            .ToList();
        // The snapshot is replaced before publishing, so a handler that triggers a new diff
        // compares against the state just announced.
        _announced = current;
        foreach (WindowHandle window in changed)
        {
            _eventBus.Publish(new WindowEvent.DesktopMembershipChanged(window));
        }
    }
}
