using System.IO.Pipes;
using Quaviren.Foundation;

namespace Quaviren.Tests.Supervisor;

public sealed class WorkerRequestTests
{
    [Fact]
    public async Task Requests_and_hotkey_suspensions_reach_a_listening_worker_in_the_order_they_were_sent()
    {
        var channel = $"Quaviren.WorkerRequests.Test.{Guid.NewGuid():N}";
        var heard = new List<string>();
        // The worker's end as the channel describes it: the next instance listens before the one that took a
        // message closes.
        var worker = Task.Run(async () =>
        {
            var listening = Listen(channel);
            for (var message = 0; message < 3; message++)
            {
                await using var taken = listening;
                await taken.WaitForConnectionAsync();
                listening = Listen(channel);
                heard.Add((await new StreamReader(taken).ReadLineAsync())!);
            }
            await listening.DisposeAsync();
        });
        var sender = new WorkerRequestSender(channel);
        var suspension = new HotkeyInterceptionSuspension(sender);

        sender.Send(WorkerRequest.Restart);
        var capturing = suspension.Suspend();
        var capturingAgain = suspension.Suspend();
        capturing.Dispose();
        capturing.Dispose();
        capturingAgain.Dispose();

        await worker.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(["Restart", WorkerRequestChannel.HotkeyInterceptionSuspended, WorkerRequestChannel.HotkeyInterceptionResumed], heard);
    }

    private static NamedPipeServerStream Listen(string channel) =>
        new(channel, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
}
