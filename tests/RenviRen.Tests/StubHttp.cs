using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace RenviRen.Tests;

/// <summary>
/// HTTP under the real clients in unit tests: every client gets this handler, which records each
/// request with its body and answers with what the given function returns (bytes, a status, or an
/// object sent as JSON; null is an empty 200).
/// </summary>
public class StubHttp(Func<HttpRequestMessage, string, object?> answer) : HttpMessageHandler, IHttpClientFactory
{
    public List<(HttpMethod Method, Uri Uri, string Body)> Requests { get; } = new();

    public HttpClient CreateClient(string name) => new(this, false);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        lock (Requests) Requests.Add((request.Method, request.RequestUri!, body));
        return answer(request, body) switch
        {
            byte[] bytes => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) },
            HttpStatusCode status => new HttpResponseMessage(status),
            null => new HttpResponseMessage(HttpStatusCode.OK),
            var json => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(JsonConvert.SerializeObject(json), Encoding.UTF8, "application/json") },
        };
    }
}
