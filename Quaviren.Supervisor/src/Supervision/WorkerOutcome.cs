namespace Quaviren.Supervisor.Supervision;

/// <summary>
/// How a worker process ended, as its exit code tells it (see <see cref="Quaviren.Foundation.WorkerExitCode"/>).
/// </summary>
internal enum WorkerOutcome
{
    /// <summary>The worker asked not to be launched again.</summary>
    QuitForGood,

    /// <summary>The worker asked to be launched afresh.</summary>
    Restart,

    /// <summary>Any other exit: the worker died.</summary>
    Crashed,
}
