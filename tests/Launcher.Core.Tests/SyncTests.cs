/*
 * Tests FileSync, which brings a folder in line with a manifest of hashed files, and PathGuard,
 * which keeps manifest paths inside that folder. A fake HTTP handler serves _served bodies by URL
 * path and answers 404 for anything else. Entry derives each entry's SHA-256 and length from the
 * same body, so served files verify and a different body does not. The cases cover first download,
 * skipping on cached hashes, the overwrite flag, removing unlisted files and failed downloads.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Launcher.Core.Api;
using Launcher.Core.Sync;

namespace Launcher.Core.Tests;

public class SyncTests
{
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    readonly Dictionary<string, string> _served = new() { ["mods/a.jar"] = "mod a", ["options.txt"] = "lang:ru" };
    readonly FakeHttp _http;

    /// <summary>
    /// The leading slash is cut from the URL path so it matches the _served keys.
    /// </summary>
    public SyncTests() => _http = new(req => _served.TryGetValue(req.RequestUri!.AbsolutePath[1..], out var body)
        ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) }
        : new HttpResponseMessage(HttpStatusCode.NotFound));

    /// <summary>
    /// body.Length counts characters, which equals bytes for these ASCII bodies.
    /// </summary>
    static ManifestFile Entry(string path, string body, bool overwrite = true) => new(path, "any", "mod",
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(body))), body.Length, "http://files/" + path, overwrite);

    string At(string rel) => Path.Combine(_dir, rel);

    [Fact]
    public async Task SyncDownloadsMissingFilesAndTrustsVerifiedOnesNextTime()
    {
        var files = _served.Select(f => Entry(f.Key, f.Value)).ToList();
        var sync = new FileSync(new HttpClient(_http));
        var progress = new Collect<SyncProgress>();

        // Two files, two downloaded, none removed and 12 bytes, which is 5 for mod a plus 7 for
        // lang:ru. Progress reports a check and a download per file, then done with the totals.
        Assert.Equal(new SyncResult(2, 2, 0, 12), await sync.SyncAsync(_dir, files, progress));
        Assert.Equal("mod a", File.ReadAllText(At("mods/a.jar")));
        Assert.Equal(["check", "check", "download", "download", "done"], progress.Items.Select(p => p.Phase));
        Assert.Equal(new SyncProgress("done", 2, 2, 12, 12, null), progress.Items[^1]);

        // Same size and time: the cached hash stands, so the changed bytes go unnoticed and nothing is fetched.
        var stamp = File.GetLastWriteTimeUtc(At("mods/a.jar"));
        // mod b has the same length as mod a, and the old timestamp is restored, so size and time
        // match what the previous sync recorded.
        File.WriteAllText(At("mods/a.jar"), "mod b");
        File.SetLastWriteTimeUtc(At("mods/a.jar"), stamp);
        Assert.Equal(new SyncResult(2, 0, 0, 0), await sync.SyncAsync(_dir, files));
        // Still only the two requests from the first sync.
        Assert.Equal(2, _http.Requests.Count);
    }

    [Fact]
    public async Task ChangedFileIsFetchedAgainUnlessOverwriteIsOff()
    {
        Directory.CreateDirectory(At("mods"));
        File.WriteAllText(At("mods/a.jar"), "mod x");
        File.WriteAllText(At("options.txt"), "lang:en");
        // The jar with the wrong content is downloaded again, while options.txt differs too but is
        // kept because its entry turns overwrite off.
        var r = await new FileSync(new HttpClient(_http)).SyncAsync(_dir,
            [Entry("mods/a.jar", "mod a"), Entry("options.txt", "lang:ru", overwrite: false)]);
        Assert.Equal(1, r.Downloaded);
        Assert.Equal("mod a", File.ReadAllText(At("mods/a.jar")));
        Assert.Equal("lang:en", File.ReadAllText(At("options.txt")));
    }

    [Fact]
    public async Task FilesTheManifestLacksAreRemovedOnlyInManagedFolders()
    {
        Directory.CreateDirectory(At("mods/old"));
        File.WriteAllText(At("mods/old/gone.jar"), "x");
        File.WriteAllText(At("screenshot.png"), "x");
        // A file nested below mods that the manifest lacks is deleted, but a file at the folder
        // root is left alone.
        var r = await new FileSync(new HttpClient(_http)).SyncAsync(_dir, [Entry("mods/a.jar", "mod a")]);
        Assert.Equal(1, r.Removed);
        Assert.False(File.Exists(At("mods/old/gone.jar")));
        Assert.True(File.Exists(At("screenshot.png")));
    }

    [Theory]
    [InlineData("mods/a.jar", "tampered")] // hash differs
    [InlineData("mods/missing.jar", "mod a")] // the file server answers 404
    public async Task ABadDownloadThrowsAndLeavesNoFile(string path, string body)
    {
        // Tampered has a hash that the served mod a body cannot match, and missing.jar is not
        // served, so it gets a 404; both must throw without leaving a partial file in mods.
        var f = Entry(path, body);
        await Assert.ThrowsAsync<SyncException>(() => new FileSync(new HttpClient(_http)).SyncAsync(_dir, [f]));
        Assert.Empty(Directory.Exists(At("mods")) ? Directory.GetFiles(At("mods")) : []);
    }

    /// <summary>
    /// Parent traversal, absolute paths, empty or dot segments, backslashes and drive-relative
    /// names are all refused.
    /// </summary>
    [Theory]
    [InlineData("../outside.jar")]
    [InlineData("/etc/passwd")]
    [InlineData("mods//a.jar")]
    [InlineData("mods/./a.jar")]
    [InlineData("mods\\a.jar")]
    [InlineData("C:a.jar")]
    public void PathGuardRefusesPathsThatLeaveTheFolder(string path) =>
        Assert.Throws<SyncException>(() => PathGuard.Resolve(_dir, path));
}
