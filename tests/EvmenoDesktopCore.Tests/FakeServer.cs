using System.Net;

namespace Evmeno.Desktop.Core.Tests;

/// <summary>
/// Answers each request whose path ends in a configured path with that status and body, and
/// records what was sent. A path with no answer fails as an unreachable server does.
/// </summary>
public sealed class FakeServer : HttpMessageHandler
{
    public const string BaseUrl = "http://evmeno.test/sys/api/v1";

    private readonly Dictionary<string, (HttpStatusCode Status, string Body)> _answers = [];

    public List<(HttpMethod Method, Uri Uri, string? Body, string? Auth)> Sent { get; } = [];

    public FakeServer On(string path, int status, string body = "")
    {
        _answers[path] = ((HttpStatusCode)status, body);
        return this;
    }

    public ApiClient Client() => new(BaseUrl, new HttpClient(this), 59);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        string? body = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
        Sent.Add((request.Method, request.RequestUri!, body, request.Headers.Authorization?.ToString()));
        var path = request.RequestUri!.AbsolutePath;
        var answer = _answers.FirstOrDefault(a => path.EndsWith(a.Key, StringComparison.Ordinal));
        if (answer.Key is null) throw new HttpRequestException("unreachable");
        return new HttpResponseMessage(answer.Value.Status) { Content = new StringContent(answer.Value.Body) };
    }
}
