/*
 * Keeps a capture of the current desktop's taskbar up to date. Every change of current desktop is
 * posted to the UI thread and arms a 200 ms debounced action, which captures only if the
 * visibility checker says the real desktop is on screen. Before a grid overlay is toggled, a
 * capture is begun only when no grid is already visible. Shutdown, which Dispose calls, unhooks
 * the event and cancels any pending capture, and the flag it sets stops posts that were already
 * queued from arming it again.
 */
using Quaviren.Core.Threading;
using Quaviren.Desktops.Grid;
using Quaviren.Overlay;
using System;

namespace Quaviren.Shell
{
    internal sealed class CurrentTaskbarCapturePolicy : IDisposable
    {
        private readonly DesktopGrid _desktops;
        private readonly OverlaysControllerHub _overlaysControllerHub;
        private readonly DebouncedAction _recaptureOnceSettled;
        private readonly DesktopVisibilityChecker _desktopVisibilityChecker;
        private readonly IUiThread _uiThread;
        /// <summary>
        /// Set once by Shutdown; it is checked inside the posted callback, so posts queued before
        /// unsubscribing do nothing.
        /// </summary>
        private bool _shuttingDown;

        public CurrentTaskbarCapturePolicy(DesktopGrid desktops, OverlaysControllerHub overlaysControllerHub, DesktopVisibilityChecker desktopVisibilityChecker, IUiThread uiThread)
        {
            _uiThread = uiThread;
            _desktops = desktops;
            _overlaysControllerHub = overlaysControllerHub;
            _desktopVisibilityChecker = desktopVisibilityChecker;
            _recaptureOnceSettled = new DebouncedAction(uiThread, TimeSpan.FromMilliseconds(200), CaptureIfRealDesktopIsOnScreen);
            _desktops.CurrentChanged += OnCurrentDesktopChanged;
        }

        private void OnCurrentDesktopChanged(int _) =>
            _uiThread.Post(() =>
            {
                // Arm runs on the UI thread, so repeated desktop changes keep feeding the same
                // debounced action.
                if (!_shuttingDown) _recaptureOnceSettled.Arm();
            });

        public void CaptureBeforeOverlayShows()
        {
            // The capture is begun only when no grid is visible, that is, while the real taskbar
            // can still be on screen.
            if (!_overlaysControllerHub.IsAnyGridVisible)
                _desktops.BeginCaptureCurrentTaskbar();
        }

        public void Shutdown()
        {
            // Repeat calls return at once, so calling Shutdown and then Dispose unhooks and
            // cancels only once.
            if (_shuttingDown) return;
            _shuttingDown = true;
            _desktops.CurrentChanged -= OnCurrentDesktopChanged;
            _recaptureOnceSettled.Cancel();
        }

        public void Dispose() => Shutdown();

        private void CaptureIfRealDesktopIsOnScreen()
        {
            if (_desktopVisibilityChecker.IsRealDesktopOnScreen)
                _desktops.CaptureCurrentTaskbar();
        }
    }
}
