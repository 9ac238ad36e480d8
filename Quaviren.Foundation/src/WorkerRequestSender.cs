using System.IO.Pipes;
using Compze.Internals.Logging;

namespace Quaviren.Foundation;

/// <summary>
/// The supervisor's end of the <see cref="WorkerRequestChannel"/>. Messages go out in the order they were sent,
/// on a background thread, so a caller on the UI thread never waits on the worker. A message no worker takes
/// within <see cref="ConnectTimeout"/> (none is running, or it is hung) is logged and dropped: whoever asked a
/// worker to exit has its own deadline for one that does not.
/// </summary>
public sealed class WorkerRequestSender
{
    private static readonly ILogger Log = CompzeLogger.For<WorkerRequestSender>();
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(2);

    private readonly string _channelName;
    private readonly Lock _gate = new();
    private Task _deliveries = Task.CompletedTask;

    public WorkerRequestSender() : this(WorkerRequestChannel.NameForThisSession)
    {
    }

    internal WorkerRequestSender(string channelName) => _channelName = channelName;

    /// <summary>Asks the worker to act on <paramref name="request"/>.</summary>
    public void Send(WorkerRequest request) => Post(request.ToString());

    /// <summary>Queues one message line behind those sent before it; the returned task ends once it is
    /// delivered or dropped.</summary>
    internal Task Post(string message)
    {
        lock (_gate)
        {
            _deliveries = _deliveries.ContinueWith(_ => Deliver(message), TaskScheduler.Default);
            return _deliveries;
        }
    }

    private void Deliver(string message)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", _channelName, PipeDirection.Out);
            pipe.Connect(ConnectTimeout);
            using var writer = new StreamWriter(pipe);
            writer.WriteLine(message);
            writer.Flush();
            Log.Info($"Sent '{message}' to the worker.");
        }
        catch (TimeoutException)
        {
            Log.Warning($"No worker took '{message}' within {ConnectTimeout.TotalSeconds:F0}s; it was not delivered.");
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            Log.Warning($"Sending '{message}' to the worker failed: {failure.Message}");
        }
    }
}
