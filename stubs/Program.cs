// Заглушка бэкенда лаунчера и его сервера входа Yggdrasil: stand-in for the real servers, which
// can't be had here. Answers only what Launcher.Core's ApiClient, AssetCache and FileSync call,
// computed from stubs/data; tokens live in memory. Also starts the Discord stand-in (DiscordStub.cs).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Launcher.Stubs;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Services.AddHostedService<DiscordStub>();
var app = builder.Build();

var data = Path.Combine(AppContext.BaseDirectory, "data");
var lifetime = TimeSpan.FromSeconds(app.Configuration.GetValue("TokenLifetimeSeconds", 120));
var tokens = new ConcurrentDictionary<string, Token>();
var failures = new ConcurrentDictionary<string, (int Count, DateTimeOffset Last)>();
const int MaxFailures = 5;
var failureWindow = TimeSpan.FromMinutes(1);

// Картинки и файлы сборок — статикой: ETag и 304 на If-None-Match даёт сам middleware.
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.Combine(data, "assets")), RequestPath = "/assets" });
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.Combine(data, "packs")), RequestPath = "/packs", ServeUnknownFileTypes = true });

JsonNode Load(params string[] path) => JsonNode.Parse(File.ReadAllText(Path.Combine([data, .. path])))!;
string BaseUrl(HttpRequest r) => $"{r.Scheme}://{r.Host}/";
IResult Error(int status, string error, string message) => Results.Json(new { error, errorMessage = message }, statusCode: status);
JsonArray Accounts() => Load("accounts.json").AsArray();
JsonNode Account(string id) => Accounts().First(a => (string?)a!["id"] == id)!;
string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

// Все файлы сборки с их метаданными из pack.json; хеш и размер — по байтам на диске. Адреса нет: он от запроса.
List<JsonObject> PackFiles(string code, JsonNode packJson)
{
    var dir = Path.Combine(data, "packs", code, "files");
    var meta = packJson["files"]!.AsObject();
    return Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal).Select(full =>
    {
        var path = Path.GetRelativePath(dir, full).Replace('\\', '/');
        var m = meta[path];
        var bytes = File.ReadAllBytes(full);
        return new JsonObject
        {
            ["path"] = path,
            ["platform"] = (string?)m?["platform"] ?? "any",
            ["kind"] = (string?)m?["kind"] ?? "file",
            ["sha256"] = Sha256(bytes),
            ["size"] = bytes.Length,
            ["overwrite"] = (bool?)m?["overwrite"] ?? true,
        };
    }).ToList();
}

// Хеш манифеста — по файлам всех платформ: меняется, когда меняется любой файл.
string ManifestSha(List<JsonObject> files) =>
    Sha256(JsonSerializer.SerializeToUtf8Bytes(files.Select(f => f.ToJsonString())));

JsonObject Pack(string code, JsonNode packJson)
{
    var pack = packJson["pack"]!.DeepClone().AsObject();
    pack["code"] = code;
    return pack;
}

app.MapGet("/api/v1/branding", (HttpRequest req) =>
{
    var b = Load("branding.json");
    // Относительные адреса — от этого сервера, чтобы в данных не хранить адрес.
    foreach (var section in new[] { "urls", "assets" })
        foreach (var (key, value) in b[section]!.AsObject().ToList())
            if (value is not null && !((string)value!).Contains("://"))
                b[section]![key] = BaseUrl(req) + (string)value!;
    return Results.Json(b);
});

app.MapGet("/api/v1/launcher/packs", () => Results.Json(new
{
    packs = Directory.EnumerateDirectories(Path.Combine(data, "packs")).Select(Path.GetFileName).Order(StringComparer.Ordinal).Select(code =>
    {
        var json = Load("packs", code!, "pack.json");
        var summary = Pack(code!, json);
        foreach (var (key, value) in json["summary"]!.AsObject()) summary[key] = value?.DeepClone();
        summary["release"] = new JsonObject
        {
            ["version"] = (string?)json["release"]!["version"],
            ["manifestSha256"] = ManifestSha(PackFiles(code!, json)),
            ["publishedAt"] = (string?)json["release"]!["publishedAt"],
        };
        return summary;
    }),
}));

app.MapGet("/api/v1/launcher/packs/{code}/manifest", (string code, string? platform, HttpRequest req) =>
{
    if (!File.Exists(Path.Combine(data, "packs", Path.GetFileName(code), "pack.json")))
        return Error(404, "NotFound", $"Сборка {code} не найдена");
    var json = Load("packs", code, "pack.json");
    var files = PackFiles(code, json);
    var release = json["release"]!.DeepClone().AsObject();
    release.Remove("publishedAt");
    release["manifestSha256"] = ManifestSha(files);
    foreach (var f in files) f["url"] = $"{BaseUrl(req)}packs/{code}/files/{f["path"]}";
    return Results.Json(new
    {
        pack = Pack(code, json),
        release,
        yggdrasil = BaseUrl(req) + "api/yggdrasil",
        files = files.Where(f => (string?)f["platform"] is "any" || (string?)f["platform"] == platform),
    });
});

app.MapGet("/api/v1/launcher/feed", (int? limit) =>
{
    var feed = Load("news.json");
    var news = feed["news"]!.AsArray().OrderByDescending(n => DateTimeOffset.Parse((string)n!["publishedAt"]!)).Take(limit ?? 3);
    return Results.Json(new { news, tips = feed["tips"] });
});

app.MapGet("/api/v1/user/profile", (HttpRequest req) =>
{
    var bearer = req.Headers.Authorization.ToString();
    if (!bearer.StartsWith("Bearer ") || !tokens.TryGetValue(bearer[7..], out var t) || t.Expires < DateTimeOffset.UtcNow)
        return Error(401, "Unauthorized", "Недействительный токен");
    var acc = Account(t.AccountId);
    return Results.Json(new
    {
        user = new { id = (string?)acc["id"], email = (string?)acc["email"] },
        profiles = acc["profiles"]!.AsArray().Select(p => new
        {
            uuid = Guid.ParseExact((string)p!["id"]!, "N").ToString("D"),
            id = (string?)p["id"],
            name = (string?)p["name"],
        }),
        balances = acc["balances"],
        loyalty = acc["loyalty"],
    });
});

// ── Yggdrasil ──

string Issue(string accountId, string clientToken, JsonNode? profile)
{
    var access = Guid.NewGuid().ToString("N");
    tokens[access] = new Token(accountId, clientToken, profile?.DeepClone(), DateTimeOffset.UtcNow + lifetime);
    return access;
}

app.MapPost("/api/yggdrasil/authserver/authenticate", (JsonObject body) =>
{
    var login = (string?)body["username"] ?? "";
    // Подряд неудачные входы одного логина: дальше ответ «Invalid credentials.», пока минута не пройдёт.
    if (failures.TryGetValue(login, out var f) && f.Count >= MaxFailures && DateTimeOffset.UtcNow - f.Last < failureWindow)
        return Error(403, "ForbiddenOperationException", "Invalid credentials.");
    var acc = Accounts().FirstOrDefault(a => (string?)a!["login"] == login);
    if (acc is null || (string?)acc["password"] != (string?)body["password"])
    {
        failures.AddOrUpdate(login, _ => (1, DateTimeOffset.UtcNow), (_, old) => (DateTimeOffset.UtcNow - old.Last < failureWindow ? old.Count + 1 : 1, DateTimeOffset.UtcNow));
        return Error(403, "ForbiddenOperationException", "Invalid credentials. Invalid username or password.");
    }
    failures.TryRemove(login, out _);
    if ((bool?)acc["banned"] == true)
        return Error(403, "ForbiddenOperationException", "Account is banned.");
    var profiles = acc["profiles"]!.AsArray();
    var selected = profiles.Count == 1 ? profiles[0] : null;
    var clientToken = (string?)body["clientToken"] ?? Guid.NewGuid().ToString("N");
    // The reply never holds a user object, because requestUser in the body is ignored here. The
    // Yggdrasil protocol returns the user when requestUser is set.
    return Results.Json(new
    {
        accessToken = Issue((string)acc["id"]!, clientToken, selected),
        clientToken,
        availableProfiles = profiles,
        selectedProfile = selected,
    });
});

// Токен этого клиента; истёкший тоже годится — его можно перевыпустить.
Token? Find(JsonObject body, out string access)
{
    access = (string?)body["accessToken"] ?? "";
    return tokens.TryGetValue(access, out var t) && (body["clientToken"] is null || (string?)body["clientToken"] == t.ClientToken) ? t : null;
}

app.MapPost("/api/yggdrasil/authserver/refresh", (JsonObject body) =>
{
    if (Find(body, out var access) is not { } t) return Error(403, "ForbiddenOperationException", "Invalid token.");
    var profile = t.Profile;
    if (body["selectedProfile"] is { } wanted)
    {
        if (profile is not null)
            return Error(400, "IllegalArgumentException", "Access token already has a profile assigned.");
        profile = Account(t.AccountId)["profiles"]!.AsArray()
            .FirstOrDefault(p => (string?)p!["id"] == (string?)wanted["id"]);
        if (profile is null) return Error(403, "ForbiddenOperationException", "Invalid profile.");
    }
    tokens.TryRemove(access, out _);
    // As in authenticate, requestUser is ignored, so no user object comes back.
    return Results.Json(new { accessToken = Issue(t.AccountId, t.ClientToken, profile), clientToken = t.ClientToken, selectedProfile = profile });
});

app.MapPost("/api/yggdrasil/authserver/validate", (JsonObject body) =>
    Find(body, out _) is { } t && t.Expires > DateTimeOffset.UtcNow
        ? Results.NoContent() : Error(403, "ForbiddenOperationException", "Invalid token."));

app.MapPost("/api/yggdrasil/authserver/invalidate", (JsonObject body) =>
{
    if (Find(body, out var access) is not null) tokens.TryRemove(access, out _);
    return Results.NoContent();
});

app.Run();

namespace Launcher.Stubs
{
    record Token(string AccountId, string ClientToken, JsonNode? Profile, DateTimeOffset Expires);
}
