/*
 * Wraps HttpClient calls to the launcher's REST endpoints and to a Yggdrasil-style auth server
 * under one base address. Most calls go through Send, then Read: Send turns network failures into
 * LauncherApiException, and Read turns non-success statuses and null bodies into the same
 * exception or deserializes with the shared Json options. LoginAsync builds a Session, and the
 * profile, validate, refresh and logout calls take that Session back in.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Launcher.Core.Api;

/// <summary>Обвязка поверх HTTP-клиента для API лаунчера.</summary>
public sealed class ApiClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, both for the request bodies
    /// built here and for the replies read back.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly Uri _base;

    public ApiClient(HttpClient http, Uri baseUrl)
    {
        _http = http;
        _base = baseUrl;
    }

    private Uri Url(string path) => new(_base, path);

    /// <summary>
    /// On failure the server's ErrorMessage is preferred; when ReadError gives null, the message
    /// falls back to the numeric status, for example 502.
    /// </summary>
    private static async Task<T> Read<T>(HttpResponseMessage res, CancellationToken ct)
    {
        if (!res.IsSuccessStatusCode)
        {
            var err = await ReadError(res, ct).ConfigureAwait(false);
            throw new LauncherApiException(err?.ErrorMessage ?? $"Сервер ответил {(int)res.StatusCode}", res.StatusCode);
        }

        return await res.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false)
               ?? throw new LauncherApiException("Пустой ответ сервера");
    }

    // A body that is not JSON (a proxy's HTML page, an empty 404) gives null: only the status code is left.
    private static async Task<MojangError?> ReadError(HttpResponseMessage res, CancellationToken ct)
    {
        try { return await res.Content.ReadFromJsonAsync<MojangError>(Json, ct).ConfigureAwait(false); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Only HttpRequestException is wrapped, so other exceptions, such as cancellation, reach the
    /// caller unchanged.
    /// </summary>
    private async Task<HttpResponseMessage> Send(HttpRequestMessage req, CancellationToken ct)
    {
        try { return await _http.SendAsync(req, ct).ConfigureAwait(false); }
        catch (HttpRequestException e) { throw new LauncherApiException("Нет связи с сервером: " + e.Message); }
    }

    public async Task<Branding> GetBrandingAsync(CancellationToken ct = default)
        => await Read<Branding>(await Send(new(HttpMethod.Get, Url("api/v1/branding")), ct), ct);

    public async Task<IReadOnlyList<PackSummary>> GetPacksAsync(CancellationToken ct = default)
        => (await Read<PacksResponse>(await Send(new(HttpMethod.Get, Url("api/v1/launcher/packs")), ct), ct)).Packs;

    /// <summary>Сводка для плашки сборки и блока новостей. При ошибке — пустая.</summary>
    public async Task<LauncherFeed> GetFeedAsync(int limit = 3, CancellationToken ct = default)
    {
        // Cancellation is not caught here, so a cancelled token still throws instead of yielding
        // the empty feed.
        try
        {
            return await Read<LauncherFeed>(
                await Send(new(HttpMethod.Get, Url($"api/v1/launcher/feed?limit={limit}")), ct), ct);
        }
        catch (Exception e) when (e is LauncherApiException or JsonException)
        {
            return new LauncherFeed([], []);
        }
    }

    /// <summary>Собственный профиль аккаунта.</summary>
    public async Task<UserProfile> GetProfileAsync(Session s, CancellationToken ct = default)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, Url("api/v1/user/profile"));
        req.Headers.Authorization = new("Bearer", s.AccessToken);
        return await Read<UserProfile>(await Send(req, ct), ct);
    }

    public async Task<Manifest> GetManifestAsync(string code, string platform, CancellationToken ct = default)
        => await Read<Manifest>(await Send(
            new(HttpMethod.Get, Url("api/v1/launcher/packs/" + Uri.EscapeDataString(code) + "/manifest?platform=" + platform)), ct), ct);

    private Task<HttpResponseMessage> PostYgg(string path, object body, CancellationToken ct)
        => Send(new(HttpMethod.Post, Url("api/yggdrasil/authserver/" + path)) { Content = JsonContent.Create(body, options: Json) }, ct);

    public async Task<Session> LoginAsync(string login, string password, CancellationToken ct = default)
    {
        // 32 hex digits without dashes; the same token goes to the authenticate and refresh calls
        // and into the Session, because the later validate, refresh and invalidate calls send it
        // with the access token.
        var clientToken = Guid.NewGuid().ToString("N");

        var res = await PostYgg("authenticate", new
        {
            username = login,
            password,
            clientToken,
            requestUser = false,
            agent = new { name = "Minecraft", version = 1 },
        }, ct);

        // A 403 is handled before Read so that the server's text can be mapped to a local message;
        // any other failing status goes through Read's generic handling.
        if (res.StatusCode == HttpStatusCode.Forbidden)
        {
            var err = await ReadError(res, ct).ConfigureAwait(false);
            var msg = err?.ErrorMessage switch
            {
                "Invalid credentials." => "Слишком много попыток входа. Подождите несколько минут.", // rate-limit, не пароль
                "Account is banned." => "Аккаунт заблокирован.",
                _ => "Неверный логин или пароль.",
            };
            throw new LauncherApiException(msg, res.StatusCode);
        }

        var auth = await Read<AuthResult>(res, ct);
        // With no selected profile the first available one is used; an empty list leaves null and
        // ends the login.
        var profile = auth.SelectedProfile ?? auth.AvailableProfiles.FirstOrDefault();
        if (profile is null)
            throw new LauncherApiException("На аккаунте нет игрового профиля. Создайте его на сайте.");

        if (auth.SelectedProfile is null)
        {
            // Refreshing with selectedProfile binds the chosen profile to the token; the new
            // AccessToken from this reply is the one stored in the Session.
            var sel = await PostYgg("refresh",
                new { accessToken = auth.AccessToken, clientToken, selectedProfile = profile }, ct);
            // The profile list from the authenticate reply is kept in place of the one from the
            // refresh reply.
            auth = (await Read<AuthResult>(sel, ct)) with { AvailableProfiles = auth.AvailableProfiles };
        }

        return new Session(auth.AccessToken, clientToken, profile);
    }

    public async Task<bool> ValidateAsync(Session s, CancellationToken ct = default)
    {
        var res = await PostYgg("validate", new { accessToken = s.AccessToken, clientToken = s.ClientToken }, ct);
        // Only 204 counts as valid; any other status, including other 2xx codes, gives false,
        // while a network failure throws from Send.
        return res.StatusCode == HttpStatusCode.NoContent;
    }

    public async Task<Session?> RefreshAsync(Session s, CancellationToken ct = default)
    {
        var res = await PostYgg("refresh", new { accessToken = s.AccessToken, clientToken = s.ClientToken }, ct);
        // A rejected refresh gives null, not an exception, so the caller can fall back to a fresh
        // login.
        if (!res.IsSuccessStatusCode) return null;
        var auth = await Read<AuthResult>(res, ct);
        // Client token and profile stay the same; only the access token is replaced.
        return s with { AccessToken = auth.AccessToken };
    }

    /// <summary>Проверяет сессию и при протухшем токене тихо перевыпускает.</summary>
    public async Task<Session?> EnsureValidAsync(Session s, CancellationToken ct = default)
        => await ValidateAsync(s, ct) ? s : await RefreshAsync(s, ct);

    /// <summary>
    /// The reply status is not checked, so a rejected invalidate passes silently; only network
    /// failures throw.
    /// </summary>
    public async Task LogoutAsync(Session s, CancellationToken ct = default)
        => await PostYgg("invalidate", new { accessToken = s.AccessToken, clientToken = s.ClientToken }, ct);
}
