using Quaviren.Foundation;
using Quaviren.Shell;

namespace Quaviren.Tests.Supervision;

/// <summary>
/// A worker executable of the test's own, beside a supervisor path in a folder of its own, for the jobs that need a
/// worker which gets past its start (the built worker cannot on this host). Each launch notes its arguments, then the
/// process waits until it is handed its exit code. <see cref="HeedRequests"/> puts the worker's own end of the request
/// channel (<see cref="WorkerRequestListener"/>) in front of it, which ends it with the exit code the worker gives each
/// request; without it the worker ignores every request.
/// </summary>
internal sealed class ScriptedWorker : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("quaviren-worker-").FullName;
    private readonly List<string> _heard = [];
    private WorkerRequestListener? _listener;

    public ScriptedWorker()
    {
        var script = Path.Combine(_folder, "Quaviren.Worker");
        File.WriteAllText(script, """
            #!/bin/sh
            cd "$(dirname "$0")"
            echo $$ > pid
            echo "$*" >> launches
            while [ ! -f exit ]; do sleep 0.02; done
            code=$(cat exit)
            rm -f exit
            exit "$code"
            """);
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>Where the supervisor would sit: the worker is launched beside it.</summary>
    public string SupervisorExecutable => Path.Combine(_folder, "Quaviren.Supervisor");

    /// <summary>The request channel this worker listens on, once it heeds requests.</summary>
    public string Channel { get; } = $"Quaviren.WorkerRequests.Test.{Guid.NewGuid():N}";

    /// <summary>The arguments of every launch so far, oldest first.</summary>
    public IReadOnlyList<string> Launches
    {
        get
        {
            var launches = Path.Combine(_folder, "launches");
            return File.Exists(launches) ? File.ReadAllLines(launches) : [];
        }
    }

    /// <summary>The process id of the latest launch.</summary>
    public int LatestProcessId => int.Parse(File.ReadAllText(Path.Combine(_folder, "pid")));

    /// <summary>The requests heard so far, in order.</summary>
    public IReadOnlyList<WorkerRequest> Heard
    {
        get { lock (_heard) return [.. _heard.Select(Enum.Parse<WorkerRequest>)]; }
    }

    /// <summary>Answers every request as the worker does: Restart ends it with <see cref="WorkerExitCode.Restart"/>,
    /// any other request with <see cref="WorkerExitCode.QuitForGood"/>.</summary>
    public ScriptedWorker HeedRequests()
    {
        _listener = new WorkerRequestListener(Channel, request =>
        {
            lock (_heard) _heard.Add(request.ToString());
            End(request == WorkerRequest.Restart ? WorkerExitCode.Restart : WorkerExitCode.QuitForGood);
        }, _ => { });
        return this;
    }

    /// <summary>Ends the running worker with <paramref name="exitCode"/>.</summary>
    public void End(int exitCode)
    {
        var handed = Path.Combine(_folder, "exit.new");
        File.WriteAllText(handed, exitCode.ToString());
        File.Move(handed, Path.Combine(_folder, "exit"), overwrite: true);
    }

    public void Dispose()
    {
        _listener?.Dispose();
        Directory.Delete(_folder, recursive: true);
    }
}
