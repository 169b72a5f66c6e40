/*
 * Tests AppStorage, which reads the launcher config and keeps settings, branding and the session
 * as files under a data folder, and AssetCache, which stores downloaded images on disk and
 * revalidates them with their ETag. Every test works in a fresh temporary folder. Reloading
 * through a second AppStorage shows that state lives on disk, not in the instance.
 */
using System.Net;
using System.Text;
using Launcher.Core.Api;
using Launcher.Core.Storage;

namespace Launcher.Core.Tests;

public class StorageTests
{
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    string At(string rel) => Path.Combine(_dir, rel);

    [Fact]
    public void LoadConfigReadsTheFileElseTheEmbeddedResource()
    {
        // The config file, when present, is read in preference to the embedded fallback.
        File.WriteAllText(At("launcher.json"), """{"apiUrl":"http://file/"}""");
        Assert.Equal(new LauncherConfig("http://file/"), AppStorage.LoadConfig(At("launcher.json"), () => null));

        var embedded = """{"apiUrl":"http://embedded/","dataDirName":"mine"}""";
        // With the file missing, the embedded stream is used, and its dataDirName is read too.
        Assert.Equal(new LauncherConfig("http://embedded/", "mine"),
            AppStorage.LoadConfig(At("none.json"), () => new MemoryStream(Encoding.UTF8.GetBytes(embedded))));

        // No file and no embedded resource throws FileNotFoundException, while a file holding JSON
        // null throws InvalidDataException instead of yielding a null config.
        Assert.Throws<FileNotFoundException>(() => AppStorage.LoadConfig(At("none.json"), () => null));
        File.WriteAllText(At("null.json"), "null");
        Assert.Throws<InvalidDataException>(() => AppStorage.LoadConfig(At("null.json"), () => null));
    }

    [Fact]
    public void SettingsAndBrandingRoundTripAndACorruptFileGivesDefaults()
    {
        var storage = new AppStorage("unused", _dir);
        var settings = new UserSettings(RamMb: 6144, LastPack: "sky", Width: 800);
        storage.SaveSettings(settings);
        Assert.Equal(settings, new AppStorage("unused", _dir).LoadSettings());

        var branding = Samples.Brand(new("123"));
        storage.SaveBranding(branding);
        Assert.Equal("123", storage.LoadBranding()!.Discord!.AppId);

        // An unparseable settings file falls back to default UserSettings rather than throwing.
        File.WriteAllText(At("settings.json"), "{ not json");
        Assert.Equal(new UserSettings(), storage.LoadSettings());
    }

    [Fact]
    public void SessionIsSavedOwnerOnlyLoadedAndCleared()
    {
        var storage = new AppStorage("unused", _dir);
        var session = Samples.Steve;
        storage.SaveSession(session);
        Assert.Equal(session, storage.LoadSession());
        // On Linux the session file must end up readable and writable by its owner only.
        if (OperatingSystem.IsLinux())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(At("session.bin")));
        storage.ClearSession();
        Assert.Null(storage.LoadSession());
    }

    [Fact]
    public void GameDirIsPerPackUnderTheChosenRoot()
    {
        var storage = new AppStorage("unused", _dir);
        // Without GameRoot, games go under game in the data folder; with it, the pack id is
        // appended to that root.
        Assert.Equal(At("game/sky"), storage.GameDir(new UserSettings(), "sky"));
        Assert.Equal("/games/sky", storage.GameDir(new UserSettings(GameRoot: "/games"), "sky"));
    }

    /// <summary>
    /// Any request carrying If-None-Match gets 304, otherwise the given status, and every response
    /// carries ETag v1.
    /// </summary>
    static FakeHttp Images(string body = "png", HttpStatusCode status = HttpStatusCode.OK) => new(req =>
    {
        var res = new HttpResponseMessage(req.Headers.IfNoneMatch.Count > 0 ? HttpStatusCode.NotModified : status)
            { Content = new StringContent(body) };
        res.Headers.ETag = new("\"v1\"");
        return res;
    });

    [Fact]
    public async Task AssetCacheFetchesOnceThenRevalidatesWithTheETag()
    {
        var http = Images();
        var cache = new AssetCache(new HttpClient(http), _dir);
        var path = await cache.GetAsync("http://cdn/logo.png", TimeSpan.FromHours(1));
        Assert.Equal("png", File.ReadAllText(path!));
        // A second fetch within the max age is served from disk without a request.
        Assert.Equal(path, await cache.GetAsync("http://cdn/logo.png", TimeSpan.FromHours(1)));
        Assert.Single(http.Requests);

        // Backdating the file past the hour forces revalidation with the stored ETag, and the 304
        // touches the file so it counts as fresh again.
        File.SetLastWriteTimeUtc(path!, DateTime.UtcNow.AddDays(-1));
        Assert.Equal(path, await cache.GetAsync("http://cdn/logo.png", TimeSpan.FromHours(1)));
        Assert.Equal("\"v1\"", http.Requests[1].Request.Headers.IfNoneMatch.Single().ToString());
        Assert.True(File.GetLastWriteTimeUtc(path!) > DateTime.UtcNow.AddMinutes(-1));

        // Clear reports how many files it removed.
        Assert.True(cache.Clear() > 0);
        Assert.Empty(Directory.GetFiles(cache.Dir));
    }

    [Fact]
    public async Task AssetCacheRefusesOversizedBodiesAndNonHttpUrls()
    {
        var http = Images(new string('x', 100));
        var cache = new AssetCache(new HttpClient(http), _dir, maxBytes: 10);
        // A 100-byte body over the 10-byte limit yields null and leaves no file.
        Assert.Null(await cache.GetAsync("http://cdn/big.png", TimeSpan.FromHours(1)));
        // A file URL is refused before any request, which is why only one request is recorded.
        Assert.Null(await cache.GetAsync("file:///etc/passwd", TimeSpan.FromHours(1)));
        Assert.Single(http.Requests);
        Assert.Empty(Directory.GetFiles(cache.Dir));
    }
}
