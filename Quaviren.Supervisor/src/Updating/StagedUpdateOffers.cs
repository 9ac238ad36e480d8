using Avalonia.Controls;
using Avalonia.Threading;
using Quaviren.AvaloniaEX.ControlsEX;
using Quaviren.Updating;
using TrayIcon = Quaviren.Supervisor.Tray.TrayIcon;

namespace Quaviren.Supervisor.Updating;

/// <summary>
/// Turns a staged update into an offer the user can act on without being blocked: the tray item and the
/// install nudge. Also where the just-updated machine gets <c>Notice</c>'s confirmation: the marker the
/// old version wrote is consumed here — its absence confirms nothing.
/// </summary>
internal sealed class StagedUpdateOffers : IDisposable
{
    private readonly Dispatcher _uiThread = Dispatcher.UIThread;
    private readonly TrayIcon _tray;
    private readonly Action _installUpdate;
    private Window? _updateNudge;
    private bool _disposed;

    public StagedUpdateOffers(TrayIcon tray, Action installUpdate)
    {
        _tray = tray;
        _installUpdate = installUpdate;
    }

    /// <summary>Offers a staged <see cref="PendingUpdate"/> through the tray and the install nudge, on the UI thread.</summary>
    public void OfferStagedUpdateToUser(PendingUpdate update)
    {
        // Posting defers the work to the UI thread, so callers on any thread return at once; by
        // the time it runs the instance may be disposed.
        _uiThread.Post(() =>
        {
            // Disposal can happen between the post and its run; without this check a nudge could
            // open after teardown.
            if (_disposed)
                return;

            _tray.OfferUpdate(update.Version, _installUpdate);
            NudgeThatUpdateIsReady(update);
        });
    }

    private void NudgeThatUpdateIsReady(PendingUpdate update)
    {
        // A re-offer replaces the older nudge.
        _updateNudge?.Close();
        var nudge = Notice.Ask(
            "Quaviren update",
            $"Quaviren {update.Version} is ready to install.",
            "Install now",
            _installUpdate);

        // Only the current nudge clears the field on close; an older nudge closed by a re-offer
        // must not wipe out its replacement.
        nudge.Closed += (_, _) => { if (ReferenceEquals(_updateNudge, nudge)) _updateNudge = null; };
        _updateNudge = nudge;
    }

    /// <summary>Consumes the version the previous run recorded before updating and confirms it to the user;
    /// no recorded version confirms nothing.</summary>
    public void ConfirmUpdateIfThisIsThePostUpdateLaunch()
    {
        // Only an installed build reads the marker, so it stays unconsumed in a non-installed run.
        if (!AutoUpdater.ThisIsAnInstalledBuild)
            return;

        // The recorded version is taken, not just read, so it is confirmed once even if this
        // method runs again.
        if (new AppliedUpdateNotice().TakeRecordedVersion() is { } version)
            _uiThread.Post(() =>
            {
                if (!_disposed)
                    Notice.ShowTransient("Quaviren", $"Quaviren was updated to {version}.");
            });
    }

    public void Dispose()
    {
        _disposed = true;
        _updateNudge?.Close();
    }
}
