/*
 * Command-line flag that marks a process as launched by its supervisor.
 */
namespace Quaviren.Foundation;

public static class WorkerLaunchArguments
{
    public const string LaunchedBySupervisor = "--worker";
}
