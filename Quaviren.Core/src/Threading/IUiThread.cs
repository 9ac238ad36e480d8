using System;

namespace Quaviren.Core.Threading
{
    /// <summary>
    /// The shell's single dispatcher thread: the message loop that owns every window and timer
    /// and serializes all shell state. Deliberately minimal — work, timers, a liveness probe.
    /// </summary>
    public interface IUiThread
    {
        /// <summary>
        /// Whether the calling thread IS this thread.
        /// <see cref="UiThreadOperations.Run"/> is this check plus a post.
        /// </summary>
        bool IsCurrent { get; }

        /// <summary>
        /// Queue <paramref name="work"/> to run on this thread at the loop's next pass — or
        /// DROP it without ever running when the thread isn't alive.
        /// </summary>
        void Post(Action work);

        void PostBackground(Action work);

        void Run(Action work);

        /// <summary>
        /// Create a timer on this thread whose <paramref name="tick"/> runs on this thread.
        /// </summary>
        IUiThreadTimer NewTimer(Action tick);
    }

    /// <summary>
    /// A timer owned by an <see cref="IUiThread"/>, created via
    /// <see cref="IUiThread.NewTimer"/>. Restart the countdown with <see cref="Start"/>,
    /// stop it with <see cref="Stop"/>.
    /// </summary>
    public interface IUiThreadTimer
    {
        /// <summary>
        /// Whether the countdown is running — started and not yet stopped.
        /// </summary>
        public bool IsRunning { get; }

        /// <summary>
        /// (Re)start the countdown for <paramref name="interval"/> — restarts it if
        /// already running.
        /// </summary>
        void Start(TimeSpan interval);

        /// <summary>
        /// Stop the countdown without delivering — a safe no-op if not running.
        /// </summary>
        void Stop();
    }
}
