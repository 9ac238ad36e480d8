using System.Net;

namespace Quaviren.Tests.Licensing;

/// <summary>
/// The licence server as tests meet it: it never grants. One refuses every request (404, "no such
/// licence"); the other is out of reach, as with no network.
/// </summary>
internal static class LicenceServers
{
    public static HttpClient Refusing() => Over(new Answering(_ => new HttpResponseMessage(HttpStatusCode.NotFound)
    {
        Content = new StringContent("""{ "detail": "License key not found" }"""),
    }));

    public static HttpClient Unreachable() => Over(new Answering(_ => throw new HttpRequestException("No route to host")));

    private static HttpClient Over(HttpMessageHandler handler) => new(handler) { BaseAddress = new Uri("http://licence-server.invalid/") };

    private sealed class Answering(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(answer(request));
    }
}
