/*
 * Adapts Avalonia's UI dispatcher to IUiThread. Posts queue work on the UI thread, with background
 * posts at lower priority. Run hands work to Dispatcher.Invoke. Each timer wraps its own
 * DispatcherTimer, and every tick calls the action it was created with.
 */
using Avalonia.Threading;
using Quaviren.Core.Threading;
using System;

namespace Quaviren;

sealed class AvaloniaUiThread : IUiThread
{
    public bool IsCurrent => Dispatcher.UIThread.CheckAccess();

    public void Post(Action work) => Dispatcher.UIThread.Post(work);
    public void PostBackground(Action work) => Dispatcher.UIThread.Post(work, DispatcherPriority.Background);
    public void Run(Action work) => Dispatcher.UIThread.Invoke(work);

    public IUiThreadTimer NewTimer(Action tick) => new AvaloniaUiThreadTimer(tick);

    private sealed class AvaloniaUiThreadTimer : IUiThreadTimer
    {
        private readonly DispatcherTimer _timer = new();

        public AvaloniaUiThreadTimer(Action tick) =>
            _timer.Tick += (_, _) => tick();

        public bool IsRunning => _timer.IsEnabled;

        public void Start(TimeSpan interval)
        {
            // Restart — cancel any pending tick before rescheduling.
            _timer.Stop();
            // Stopping first and then setting Interval before Start means the first tick comes one
            // full interval after this call, even if the timer was already running.
            _timer.Interval = interval;
            _timer.Start();
        }

        public void Stop() => _timer.Stop();
    }
}
