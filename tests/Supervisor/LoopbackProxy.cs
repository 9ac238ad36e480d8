using System.Net;
using System.Net.Sockets;

namespace Quaviren.Tests.Supervisor;

/// <summary>
/// A web proxy on this machine's loopback address that every HTTP client made while it stands goes through: it
/// writes down where each request was headed and refuses it, so nothing leaves the machine.
/// </summary>
internal sealed class LoopbackProxy : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly IWebProxy _previous = HttpClient.DefaultProxy;
    private readonly List<string> _requests = [];
    private readonly CancellationTokenSource _stopping = new();

    public LoopbackProxy()
    {
        _listener.Start();
        HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}");
        _ = Task.Run(RefuseEveryRequest);
    }

    /// <summary>The request lines received so far, such as <c>CONNECT host:443 HTTP/1.1</c>.</summary>
    public IReadOnlyList<string> Requests
    {
        get { lock (_requests) return [.. _requests]; }
    }

    private async Task RefuseEveryRequest()
    {
        while (!_stopping.IsCancellationRequested)
        {
            try
            {
                using var client = await _listener.AcceptTcpClientAsync(_stopping.Token);
                using var stream = client.GetStream();
                var requestLine = await new StreamReader(stream).ReadLineAsync(_stopping.Token);
                lock (_requests) _requests.Add(requestLine ?? "");
                await stream.WriteAsync("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray(), _stopping.Token);
            }
            catch (Exception) when (_stopping.IsCancellationRequested)
            {
                return;
            }
            catch (IOException)
            {
            }
        }
    }

    public void Dispose()
    {
        HttpClient.DefaultProxy = _previous;
        _stopping.Cancel();
        _listener.Stop();
    }
}
