using System.Net;
using System.Text;

namespace Launcher.Core.Tests;

// HTTP в тестах: отвечает функцией и запоминает запросы вместе с телами.
sealed class FakeHttp(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string? Body)> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        var body = req.Content is null ? null : await req.Content.ReadAsStringAsync(ct);
        lock (Requests) Requests.Add((req, body));
        return answer(req);
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}

// Синхронный IProgress: кадры приходят по порядку, без пула потоков.
sealed class Collect<T> : IProgress<T>
{
    public List<T> Items { get; } = [];
    public void Report(T value) { lock (Items) Items.Add(value); }
}
