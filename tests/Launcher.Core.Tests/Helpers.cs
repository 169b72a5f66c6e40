using System.Net;
using System.Text;
using Launcher.Core.Api;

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

// Общие образцы: сессия игрока и брендинг с секцией Discord или без неё.
static class Samples
{
    public static readonly Session Steve = new("tok123", "client", new GameProfile("3f1c2a9b7d4e4f6a8b0c1d2e3f4a5b6c", "Steve"));

    public static Branding Brand(BrandDiscord? discord) => new("Craftia", new("https://site.example/", "a", "y", "t", "r"), new("C", "M"),
        new("#0", "#1", "#2", "#3", "#4", "#5", "#6", "#7", "#8", "4px"), new("https://logo", "f", Mark: "https://mark"), discord);
}

// Синхронный IProgress: кадры приходят по порядку, без пула потоков.
sealed class Collect<T> : IProgress<T>
{
    public List<T> Items { get; } = [];
    public void Report(T value) { lock (Items) Items.Add(value); }
}
