using System.Net;
using System.Text.Json.Nodes;
using Launcher.Core.Api;

namespace Launcher.Core.Tests;

public class ApiClientTests
{
    /// <summary>
    /// One profile JSON, used both as an available and as the selected profile in the login
    /// replies.
    /// </summary>
    const string Steve = """{"id":"3f1c2a9b7d4e4f6a8b0c1d2e3f4a5b6c","name":"Steve"}""";
    /// <summary>
    /// The asserts below show this session's access token is tok123 and its client token is client.
    /// </summary>
    static readonly Session Session = Samples.Steve;

    /// <summary>
    /// byPath sees only the path with its query, not the whole URI. The FakeHttp is returned as
    /// well, so the recorded requests can be checked afterwards.
    /// </summary>
    static (ApiClient Api, FakeHttp Http) Client(Func<string, HttpResponseMessage> byPath)
    {
        var http = new FakeHttp(req => byPath(req.RequestUri!.PathAndQuery));
        return (new ApiClient(new HttpClient(http), new Uri("http://127.0.0.1/base/")), http);
    }

    /// <summary>
    /// Parses the recorded JSON body of the i-th request, counted in call order.
    /// </summary>
    static JsonNode Body(FakeHttp http, int i) => JsonNode.Parse(http.Requests[i].Body!)!;

    [Fact]
    public async Task BrandingPacksAndManifestAreReadFromTheirPaths()
    {
        // Branding and packs get canned replies by path. Every other path, here the manifest URL,
        // falls to the default arm.
        var (api, http) = Client(path => FakeHttp.Json(path switch
        {
            "/base/api/v1/branding" => """
                {"projectName":"Craftia","urls":{"site":"s","auth":"a","yggdrasil":"y","textures":"t","register":"r"},
                 "currencies":{"premium":"C","game":"M"},"assets":{"logo":"l","favicon":"f"},"discord":{"appId":"42"},
                 "theme":{"background":"0","foreground":"1","card":"2","muted":"3","mutedForeground":"4","border":"5",
                          "primary":"6","primaryForeground":"7","accent":"8","radius":"9"}}
                """,
            "/base/api/v1/launcher/packs" => """
                {"packs":[{"code":"sky","title":"Sky","serverGroup":"g","mcVersion":"1.20.1","loader":"fabric","javaMajor":17,
                  "minRamMb":2048,"online":5,"release":{"version":"1","manifestSha256":"ab","publishedAt":"2026-12-01T00:00:00Z"}}]}
                """,
            _ => """{"release":{"version":"1","gameVersion":"1.20.1","assetIndex":"5","mainClass":"M","jvmArgs":[],"gameArgs":[],"manifestSha256":"ab"},"yggdrasil":"y","files":[]}""",
        }));
        var branding = await api.GetBrandingAsync();
        // The reply's assets have no mark, so Mark reads as null.
        Assert.Equal(("Craftia", "42", null), (branding.ProjectName, branding.Discord?.AppId, branding.Assets.Mark));
        var pack = Assert.Single(await api.GetPacksAsync());
        // The pack JSON has no kind, yet Kind comes back as minigame, so ApiClient fills in that
        // default.
        Assert.Equal(("sky", "minigame", 5, "ab"), (pack.Code, pack.Kind, pack.Online, pack.Release.ManifestSha256));
        Assert.Equal("M", (await api.GetManifestAsync("sky pack", "linux")).Release.MainClass);
        // Requests[2] is the manifest call, after branding (0) and packs (1). The space in the
        // code is escaped as %20, and the platform goes into the query.
        Assert.Equal("/base/api/v1/launcher/packs/sky%20pack/manifest?platform=linux", http.Requests[2].Request.RequestUri!.PathAndQuery);
    }

    [Fact]
    public async Task FeedIsReadAndFallsBackToEmptyOnAnError()
    {
        var (api, http) = Client(_ => FakeHttp.Json("""{"news":[{"slug":"s","title":"T","tagKind":"news","publishedAt":"2026-12-01T00:00:00Z","url":"u"}],"tips":["tip"]}"""));
        var feed = await api.GetFeedAsync(2);
        Assert.Equal(("T", "tip"), (feed.News.Single().Title, feed.Tips.Single()));
        Assert.EndsWith("feed?limit=2", http.Requests[0].Request.RequestUri!.ToString());

        // A 500 with an error body still gives an empty feed instead of an exception.
        var (broken, _) = Client(_ => FakeHttp.Json("""{"error":"x","errorMessage":"down"}""", HttpStatusCode.InternalServerError));
        Assert.Empty((await broken.GetFeedAsync()).News);
    }

    [Fact]
    public async Task LoginWithASelectedProfileSendsTheCredentials()
    {
        var (api, http) = Client(_ => FakeHttp.Json($$"""{"accessToken":"t1","clientToken":"c","availableProfiles":[{{Steve}}],"selectedProfile":{{Steve}}}"""));
        var s = await api.LoginAsync("steve", "pw");
        Assert.Equal(("t1", "Steve"), (s.AccessToken, s.Profile.Name));
        var body = Body(http, 0);
        Assert.Equal(("steve", "pw", s.ClientToken), ((string?)body["username"], (string?)body["password"], (string?)body["clientToken"]));
        // When the reply already has a selected profile, login sends only the authenticate
        // request.
        Assert.Single(http.Requests);
    }

    [Fact]
    public async Task LoginWithoutASelectedProfileBindsTheFirstThroughRefresh()
    {
        var (api, http) = Client(path => FakeHttp.Json(path.EndsWith("authenticate")
            ? $$"""{"accessToken":"t1","clientToken":"c","availableProfiles":[{{Steve}},{"id":"0b1c2d3e4f5a46b7c8d9e0f1a2b3c4d5","name":"Alt"}],"selectedProfile":null}"""
            : $$"""{"accessToken":"t2","clientToken":"c","selectedProfile":{{Steve}}}"""));
        // Two profiles with none selected: ApiClient binds the first by a refresh that carries t1.
        // The session then takes the refreshed token t2.
        var s = await api.LoginAsync("alex", "pw");
        Assert.Equal(("t2", "Steve"), (s.AccessToken, s.Profile.Name));
        var refresh = Body(http, 1);
        Assert.Equal(("t1", "Steve"), ((string?)refresh["accessToken"], (string?)refresh["selectedProfile"]!["name"]));
    }

    [Theory]
    [InlineData("Invalid credentials. Invalid username or password.", "Неверный логин или пароль.")]
    [InlineData("Account is banned.", "Аккаунт заблокирован.")]
    [InlineData("Invalid credentials.", "Слишком много попыток входа. Подождите несколько минут.")]
    public async Task LoginTurnsA403IntoItsMessage(string server, string shown)
    {
        // The server message picks the shown text. The bare "Invalid credentials." means too many
        // attempts, the longer one a wrong password.
        var (api, _) = Client(_ => FakeHttp.Json($$"""{"error":"ForbiddenOperationException","errorMessage":"{{server}}"}""", HttpStatusCode.Forbidden));
        var e = await Assert.ThrowsAsync<LauncherApiException>(() => api.LoginAsync("steve", "pw"));
        Assert.Equal((shown, HttpStatusCode.Forbidden), (e.Message, e.Status));
    }

    [Fact]
    public async Task LoginWithoutAnyProfileIsRefused()
    {
        var (api, _) = Client(_ => FakeHttp.Json("""{"accessToken":"t1","clientToken":"c","availableProfiles":[],"selectedProfile":null}"""));
        // An empty availableProfiles list is refused even though authenticate itself succeeded.
        var e = await Assert.ThrowsAsync<LauncherApiException>(() => api.LoginAsync("newbie", "pw"));
        Assert.Contains("нет игрового профиля", e.Message);
    }

    [Theory]
    [InlineData(HttpStatusCode.NoContent, true)]
    [InlineData(HttpStatusCode.OK, false)]
    [InlineData(HttpStatusCode.Forbidden, false)]
    public async Task ValidateIsTrueOnlyOn204(HttpStatusCode status, bool valid)
    {
        // The responses have no body, so only the status counts, and only 204 is valid.
        var (api, _) = Client(_ => new HttpResponseMessage(status));
        Assert.Equal(valid, await api.ValidateAsync(Session));
    }

    [Fact]
    public async Task EnsureValidRefreshesAStaleTokenAndARejectedRefreshGivesNull()
    {
        // validate answers 403 and every other path returns a new token. EnsureValid therefore
        // falls through to refresh and keeps everything in the session but AccessToken.
        var (api, http) = Client(path => path.EndsWith("validate")
            ? FakeHttp.Json("""{"error":"ForbiddenOperationException","errorMessage":"Invalid token."}""", HttpStatusCode.Forbidden)
            : FakeHttp.Json("""{"accessToken":"fresh","clientToken":"client"}"""));
        Assert.Equal(Session with { AccessToken = "fresh" }, await api.EnsureValidAsync(Session));
        // Request 1 is the refresh, sent with the old token and the saved client token.
        Assert.Equal(("tok123", "client"), ((string?)Body(http, 1)["accessToken"], (string?)Body(http, 1)["clientToken"]));

        var (rejecting, _) = Client(_ => FakeHttp.Json("""{"error":"ForbiddenOperationException","errorMessage":"Invalid token."}""", HttpStatusCode.Forbidden));
        // A 403 on refresh gives null, not an exception.
        Assert.Null(await rejecting.RefreshAsync(Session));
    }

    [Fact]
    public async Task LogoutInvalidatesTheTokenWhateverTheAnswer()
    {
        // Even a 500 reply does not make LogoutAsync throw.
        var (api, http) = Client(_ => new HttpResponseMessage(HttpStatusCode.InternalServerError));
        await api.LogoutAsync(Session);
        Assert.EndsWith("/authserver/invalidate", http.Requests[0].Request.RequestUri!.AbsolutePath);
        Assert.Equal("tok123", (string?)Body(http, 0)["accessToken"]);
    }

    [Fact]
    public async Task ProfileIsAskedWithTheBearerToken()
    {
        var (api, http) = Client(_ => FakeHttp.Json("""
            {"user":{"id":"acc","email":"e"},"profiles":[{"uuid":"u","id":"i","name":"Steve"}],
             "balances":{"premium":{"code":"c","amount":150},"game":{"code":"m","amount":7}},"loyalty":{"totalSpent":1,"tier":"silver"}}
            """));
        var profile = await api.GetProfileAsync(Session);
        Assert.Equal((150L, "silver"), (profile.Balances.Premium.Amount, profile.Loyalty.Tier));
        // The profile is requested with the access token as a Bearer header.
        Assert.Equal("Bearer tok123", http.Requests[0].Request.Headers.Authorization!.ToString());
    }

    [Fact]
    public async Task AnErrorBodyANonJsonErrorAndATransportFailureBecomeLauncherApiException()
    {
        var (api, _) = Client(_ => FakeHttp.Json("""{"error":"NotFound","errorMessage":"no such pack"}""", HttpStatusCode.NotFound));
        var e = await Assert.ThrowsAsync<LauncherApiException>(() => api.GetManifestAsync("x", "linux"));
        Assert.Equal(("no such pack", HttpStatusCode.NotFound), (e.Message, e.Status));

        // A non-JSON body falls back to a message built from the status code, here 502.
        var (gateway, _) = Client(_ => new(HttpStatusCode.BadGateway) { Content = new StringContent("<html>502 Bad Gateway</html>") });
        e = await Assert.ThrowsAsync<LauncherApiException>(() => gateway.GetBrandingAsync());
        Assert.Equal(("Сервер ответил 502", HttpStatusCode.BadGateway), (e.Message, e.Status));
        var (proxy403, _) = Client(_ => new(HttpStatusCode.Forbidden) { Content = new StringContent("<html>403</html>") });
        e = await Assert.ThrowsAsync<LauncherApiException>(() => proxy403.LoginAsync("steve", "pw"));
        // Only the status is checked: a non-JSON 403 on login still throws with Forbidden.
        Assert.Equal(HttpStatusCode.Forbidden, e.Status);

        var (down, _) = Client(_ => throw new HttpRequestException("refused"));
        e = await Assert.ThrowsAsync<LauncherApiException>(() => down.GetPacksAsync());
        // A transport failure has no status, and its message gets a prefix.
        Assert.Equal(("Нет связи с сервером: refused", null), (e.Message, e.Status));
    }
}
