using System;

namespace Quaviren.Core.Threading
{
    /// <summary>
    /// Turns a BURST of triggers into ONE action after things go quiet.
    /// Arm() on every trigger; the action fires once, <c>quietPeriod</c> after the last Arm() —
    /// each Arm() postpones it (the timer restarts). Cancel() safely pre-empts it — call it
    /// when something else makes the deferred action unnecessary.
    ///
    /// One instance per burst source: instances don't share state, so two sources debounce
    /// independently.
    /// </summary>
    public class DebouncedAction
    {
        /// <summary>
        /// Initializes the debouncer: an action that runs once per burst, following each
        /// Arm() by <paramref name="quietPeriod"/> of silence. Stopped until first armed.
        /// </summary>
        public DebouncedAction(IUiThread uiThread, TimeSpan quietPeriod, Action action)
        {
            _quietPeriod = quietPeriod;
            _quietPeriodCountdown = uiThread.NewTimer(() =>
            {
                _quietPeriodCountdown.Stop();
                action();
            });
        }

        /// <summary>
        /// Arms the debouncer: (re)starts the quiet-period countdown, intentionally postponing
        /// the action of a burst already armed. Call from the burst's event on the UI thread.
        /// </summary>
        public void Arm()
        {
            _quietPeriodCountdown.Start(_quietPeriod);
        }

        /// <summary>
        /// Stops the quiet-timer without running the debounced action: "never mind, don't do it".
        /// Safe to call anytime — a no-op when not armed.
        /// </summary>
        public void Cancel()
        {
            _quietPeriodCountdown.Stop();
        }

        private readonly IUiThreadTimer _quietPeriodCountdown;
        private readonly TimeSpan _quietPeriod;
    }
}
