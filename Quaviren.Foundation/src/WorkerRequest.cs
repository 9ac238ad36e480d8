/*
 * The two requests a worker can act on: quit for good or restart.
 */
namespace Quaviren.Foundation;

public enum WorkerRequest
{
    QuitForGood,
    Restart,
}
