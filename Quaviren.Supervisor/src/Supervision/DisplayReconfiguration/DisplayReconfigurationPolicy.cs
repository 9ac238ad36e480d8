using Avalonia.Threading;
using Compze.Internals.Logging;
using Quaviren.Events;
using Quaviren.WindowsSubstrate.Abstractions.Displays;
using Quaviren.WindowsSubstrate.Abstractions.Events.Displays;
using Quaviren.WindowsSubstrate.Abstractions.ShellState;

namespace Quaviren.Supervisor.Supervision.DisplayReconfiguration;

/// <summary>
/// Restarts the worker when the display configuration has genuinely changed from the one the
/// running worker booted against, once a disruption that several events can make look like one
/// has settled.
/// </summary>
internal sealed class DisplayReconfigurationPolicy : IDisposable
{
    /// <summary>
    /// How long the display configuration must sit still before it is trusted as a settled
    /// answer, not a mid-change reading.
    /// </summary>
    private static readonly TimeSpan SettleQuietPeriod = TimeSpan.FromMilliseconds(750);

    /// <summary>How often a deferred decision re-asks whether a full-screen app has let go of the screen.</summary>
    private static readonly TimeSpan FullScreenRecheckPeriod = TimeSpan.FromSeconds(2);

    private static readonly ILogger Log = CompzeLogger.For<DisplayReconfigurationPolicy>();

    private readonly IDisplays _displays;
    private readonly IForegroundFullScreenExperience _foregroundFullScreen;
    private readonly Supervisor _supervisor;
    private readonly IDisposable _displayEventSubscription;
    private readonly DispatcherTimer _settle;
    private readonly DispatcherTimer _fullScreenRecheck;

    /// <summary>The display configuration the running worker booted against. Null until the first launch reports in.</summary>
    private DisplayConfiguration? _configInEffect;

    /// <summary>
    /// Set once a comparison has shown the display set has moved on from what the running
    /// worker booted against, and the worker has been told to restart; stays set until the
    /// next worker launch reports in.
    /// </summary>
    private bool _restartPendingUntilLaunch;

    private readonly Dispatcher _uiThread = Dispatcher.UIThread;

    public DisplayReconfigurationPolicy(Supervisor supervisor)
    {
        _supervisor = supervisor;
        _displays = supervisor.Displays;
        _foregroundFullScreen = supervisor.ForegroundFullScreenExperience;

        _settle = new DispatcherTimer { Interval = SettleQuietPeriod };
        _settle.Tick += (_, _) => OnSettled();

        _fullScreenRecheck = new DispatcherTimer { Interval = FullScreenRecheckPeriod };
        _fullScreenRecheck.Tick += (_, _) => OnFullScreenRecheck();

        // Events come in on whatever thread publishes them; posting them all to the UI thread
        // keeps the policy's state touched by one thread only.
        _displayEventSubscription = EventBus.Current.Subscribe()
            .For<IDisplayEvent.ConfigurationChanged>(_ => _uiThread.Post(OnDisplayChanged));
    }

    /// <summary>Records the configuration the just-launched worker booted against, and forgets any restart decision pending against the configuration it replaced.</summary>
    public void NoteWorkerLaunched()
    {
        // Read on the thread the worker was launched from, so the configuration recorded
        // here is the one the worker actually boots against.
        var booted = _displays.ReadConfiguration();

        _uiThread.Post(() =>
        {
            _configInEffect = booted;
            // Clearing this here, and not when the restart is requested, is what keeps a second
            // restart from being issued while the first is still in progress.
            _restartPendingUntilLaunch = false;
            _settle.Stop();
            _fullScreenRecheck.Stop();
        });
    }

    // Marshaled to the UI thread because several configuration-changed events can identify
    // the same physical disruption and land here within one short window. Coalescing them
    // into one settle timer is what turns that into one comparison instead of racing
    // restarts.
    private void OnDisplayChanged()
    {
        _settle.Stop();
        // Restarting on every event means the comparison runs only once no event has arrived for
        // 750ms.
        _settle.Start();
    }

    private void OnSettled()
    {
        _settle.Stop();
        Decide();
    }

    private void Decide()
    {
        // No baseline yet, or a restart already requested: any decision now would be against a
        // worker about to be replaced.
        if (_restartPendingUntilLaunch || _configInEffect is null)
        {
            return;
        }

        // Compares the current reading to the boot snapshot, not to the previous event, so a
        // change made and then undone leads to no restart.
        if (_displays.ReadConfiguration().Equals(_configInEffect))
        {
            // Back where it was: whatever transient state this disruption left behind is gone
            // again, and the worker needs nothing rebuilt after all.
            _fullScreenRecheck.Stop();
            return;
        }

        // The restart waits until the full-screen app lets go; the recheck then runs Decide again
        // with a fresh reading.
        if (_foregroundFullScreen.OwnsTheScreen)
        {
            DeferBehindFullScreenApp();
            return;
        }

        _fullScreenRecheck.Stop();
        _restartPendingUntilLaunch = true;

        Log.Info("Display configuration changed; restarting the worker to rebuild for it.");
        _supervisor.RequestWorkerRestart();
    }

    /// <summary>Leaves the restart undecided and polls for as long as a full-screen app owns the screen.</summary>
    private void DeferBehindFullScreenApp()
    {
        // Many settles during one full-screen period log and start polling only once.
        if (_fullScreenRecheck.IsEnabled)
        {
            return;
        }

        Log.Info("Display configuration changed, but a full-screen app owns the screen; deferring the worker restart until it is gone.");
        _fullScreenRecheck.Start();
    }

    private void OnFullScreenRecheck()
    {
        if (_foregroundFullScreen.OwnsTheScreen)
        {
            return;
        }

        _fullScreenRecheck.Stop();
        // Re-reads the configuration, since it may have gone back to the boot one while the app
        // held the screen.
        Decide();
    }

    public void Dispose()
    {
        // Unsubscribed first, so no event posted afterward can restart a timer that is about to be
        // stopped.
        _displayEventSubscription.Dispose();
        _settle.Stop();
        _fullScreenRecheck.Stop();
    }
}
