using System;

namespace Quaviren.Core.Threading
{
    /// <summary>
    /// Arm one deferred action per burst of <see cref="Schedule"/> calls: the last argument
    /// wins, and the action runs once, <c>delay</c> after the LAST Schedule() call —
    /// each Schedule() restarts that countdown. Cancel() stops the countdown and
    /// nulls the pending action.
    /// </summary>
    public class OneShotUiThreadTimer
    {
        private readonly IUiThreadTimer _countdown;
        private Action? _pending;

        /// <summary>
        /// Initializes the timer on <paramref name="uiThread"/>. Nothing is pending until the
        /// first <see cref="Schedule"/>.
        /// </summary>
        public OneShotUiThreadTimer(IUiThread uiThread)
        {
            _countdown = uiThread.NewTimer(OnElapsed);
        }

        /// <summary>
        /// Arms the timer: stores <paramref name="action"/> as the pending work (last call wins)
        /// and (re)starts the countdown, intentionally postponing a previously armed action.
        /// </summary>
        public void Schedule(TimeSpan delay, Action action)
        {
            _pending = action;
            _countdown.Start(delay);
        }

        /// <summary>
        /// Stops the countdown and drops any pending action before it can elapse. Safe to call
        /// anytime: a no-op when nothing is pending.
        /// </summary>
        public void Cancel()
        {
            _countdown.Stop();
            _pending = null;
        }

        private void OnElapsed()
        {
            _countdown.Stop();
            var pending = _pending;
            _pending = null;
            pending?.Invoke();
        }
    }
}
