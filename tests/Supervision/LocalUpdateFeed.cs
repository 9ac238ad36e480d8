using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Quaviren.Tests.Supervision;

/// <summary>
/// An update feed served over HTTP from this machine's loopback address: the manifest at its root and the package it
/// names, as <see cref="Publish"/> last set them. It writes down the path of every request it answers.
/// </summary>
internal sealed class LocalUpdateFeed : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stopping = new();
    private readonly List<string> _requests = [];
    private Dictionary<string, byte[]> _files = [];

    public LocalUpdateFeed()
    {
        _listener.Start();
        Address = new Uri($"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/updates");
        _ = Task.Run(Serve);
    }

    /// <summary>The feed's root.</summary>
    public Uri Address { get; }

    /// <summary>The paths asked for so far, in order.</summary>
    public IReadOnlyList<string> Requests
    {
        get { lock (_requests) return [.. _requests]; }
    }

    /// <summary>Offers <paramref name="version"/> as <paramref name="package"/>; the manifest gives the size and
    /// SHA-256 of <paramref name="described"/>, the package itself unless told otherwise.</summary>
    public void Publish(string version, byte[] package, byte[]? described = null)
    {
        described ??= package;
        var name = $"quaviren-{version}.zip";
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new { Version = version, Package = name, Sha256 = Convert.ToHexString(SHA256.HashData(described)), Size = described.LongLength });
        _files = new() { ["/updates/manifest.json"] = manifest, ["/updates/" + name] = package };
    }

    private async Task Serve()
    {
        while (!_stopping.IsCancellationRequested)
        {
            try
            {
                using var client = await _listener.AcceptTcpClientAsync(_stopping.Token);
                await using var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                var path = (await reader.ReadLineAsync(_stopping.Token))?.Split(' ')[1] ?? "";
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync(_stopping.Token)))
                {
                }
                lock (_requests) _requests.Add(path);
                var body = _files.GetValueOrDefault(path);
                var status = body is null ? "404 Not Found" : "200 OK";
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: {body?.Length ?? 0}\r\nConnection: close\r\n\r\n"), _stopping.Token);
                await stream.WriteAsync(body ?? [], _stopping.Token);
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
        _stopping.Cancel();
        _listener.Stop();
    }
}
