/*
 * Process exit codes a worker returns: zero to stop, ten to restart.
 */
using JetBrains.Annotations;

namespace Quaviren.Foundation;

[PublicAPI]
public static class WorkerExitCode
{
    public const int QuitForGood = 0;
    public const int Restart = 10;
}
