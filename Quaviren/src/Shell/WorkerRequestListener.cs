using System.IO.Pipes;
using Compze.Internals.Logging;
using Quaviren.Foundation;

namespace Quaviren.Shell;

/// <summary>
/// The worker's end of the <see cref="WorkerRequestChannel"/>: listens on the channel for the
/// supervisor's messages, one line a connection, and hands each on — a <see cref="WorkerRequest"/>
/// to <c>onRequest</c>, a hotkey-interception line to <c>onHotkeyInterception</c> (true while the
/// supervisor's settings editor captures a chord). The next listener is up before the one that took
/// a message is read, so messages sent back to back all arrive, in order. Both callbacks run on the
/// listening thread.
/// </summary>
internal sealed class WorkerRequestListener : IDisposable
{
    private static readonly ILogger Log = CompzeLogger.For<WorkerRequestListener>();

    private readonly string _channelName;
    private readonly Action<WorkerRequest> _onRequest;
    private readonly Action<bool> _onHotkeyInterceptionSuspended;
    private readonly CancellationTokenSource _stopping = new();
    private readonly Task _listening;

    public WorkerRequestListener(Action<WorkerRequest> onRequest, Action<bool> onHotkeyInterceptionSuspended)
        : this(WorkerRequestChannel.NameForThisSession, onRequest, onHotkeyInterceptionSuspended)
    {
    }

    internal WorkerRequestListener(string channelName, Action<WorkerRequest> onRequest, Action<bool> onHotkeyInterceptionSuspended)
    {
        _channelName = channelName;
        _onRequest = onRequest;
        _onHotkeyInterceptionSuspended = onHotkeyInterceptionSuspended;
        _listening = Task.Run(ListenUntilStopped);
    }

    private async Task ListenUntilStopped()
    {
        var listening = Listen();
        try
        {
            while (true)
            {
                await using var taken = listening;
                try
                {
                    await taken.WaitForConnectionAsync(_stopping.Token);
                    listening = Listen();
                    var message = await new StreamReader(taken).ReadLineAsync(_stopping.Token);
                    if (message is not null) Handle(message);
                }
                catch (IOException broken)
                {
                    // A sender that broke off (on Windows also one already gone again when its connection is
                    // taken) loses its one message; listening goes on.
                    Log.Warning($"A message from the supervisor broke off: {broken.Message}");
                    if (ReferenceEquals(listening, taken)) listening = Listen();
                }
            }
        }
        catch (OperationCanceledException) when (_stopping.IsCancellationRequested)
        {
            await listening.DisposeAsync();
        }
    }

    private NamedPipeServerStream Listen() =>
        new(_channelName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private void Handle(string message)
    {
        Log.Info($"The supervisor says '{message}'.");
        switch (message)
        {
            case WorkerRequestChannel.HotkeyInterceptionSuspended:
                _onHotkeyInterceptionSuspended(true);
                break;
            case WorkerRequestChannel.HotkeyInterceptionResumed:
                _onHotkeyInterceptionSuspended(false);
                break;
            default:
                if (Enum.TryParse<WorkerRequest>(message, ignoreCase: false, out var request) && Enum.IsDefined(request))
                    _onRequest(request);
                else
                    Log.Warning($"'{message}' is no request the worker knows; it is ignored.");
                break;
        }
    }

    /// <summary>Stops listening; a message on its way is dropped.</summary>
    public void Dispose()
    {
        _stopping.Cancel();
        _listening.Wait(TimeSpan.FromSeconds(5));
        _stopping.Dispose();
    }
}
