/*
 * Exercises the launch pipeline: LaunchBuilder turns a manifest, a session and LaunchOptions into
 * a ProcessStartInfo for java, GameProcess runs it and writes a masked log, and GameWindow decides
 * window size and whether to retitle. Each test instance gets its own temporary directory as the
 * game folder, so expected paths are built with At. Most expected values are worked out by hand
 * from the sample manifest below, so editing Files or M shifts several assertions at once.
 */
using Launcher.Core.Api;
using Launcher.Core.Launch;
using static Launcher.Core.Tests.Samples;

namespace Launcher.Core.Tests;

public class LaunchTests
{
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    static ManifestFile F(string path, string kind) => new(path, "linux", kind, "", 0, "", true);

    /// <summary>
    /// Libraries are listed b before a to show the classpath comes out sorted (a, b), with the
    /// client jar last. The root agent receives the auth server URL, the one under agents/ receives
    /// the site argument, and the config file never reaches the command line.
    /// </summary>
    static readonly ManifestFile[] Files =
        [F("versions/c.jar", "client"), F("libraries/b.jar", "library"), F("libraries/a.jar", "library"),
         F("agents/skins.jar", "agent"), F("authlib-injector.jar", "agent"), F("options.txt", "config")];

    /// <summary>
    /// The release's JVM arguments carry a classpath placeholder, and its game arguments carry
    /// token and uuid placeholders. Passing gameArgs swaps in other arguments or none, and passing
    /// files can drop the agents.
    /// </summary>
    static Manifest M(string[]? gameArgs = null, ManifestFile[]? files = null) => new(
        new ManifestPack("sky", "Sky", "sky", "1.20.1", "fabric", 17, 2048),
        new ManifestRelease("1", "1.20.1", "5", "Main", ["-cp", "${classpath}"],
            gameArgs ?? ["--accessToken", "${auth_access_token}", "--uuid", "${auth_uuid}"], ""),
        "http://127.0.0.1/api/yggdrasil", files ?? Files);

    string At(string rel) => Path.Combine(_dir, rel);

    [Fact]
    public void BuildLaysOutTheJavaCommandLine()
    {
        // The expected heap flags fit an initial size capped at 1024 MB and a maximum floored at
        // 512 MB: 4096 gives 1024/4096 here, and 300 gives 512/512 below. The site's trailing
        // slash is dropped in the skin agent argument.
        var psi = LaunchBuilder.Build(M(), Steve, new LaunchOptions(_dir, 4096, SiteUrl: "https://site.example/"));
        Assert.Equal(
        [
            "-Xms1024M", "-Xmx4096M",
            $"-javaagent:{At("authlib-injector.jar")}=http://127.0.0.1/api/yggdrasil", "-Dauthlibinjector.noShowServerName",
            $"-javaagent:{At("agents/skins.jar")}=site=https://site.example",
            "-cp", string.Join(Path.PathSeparator, At("libraries/a.jar"), At("libraries/b.jar"), At("versions/c.jar")),
            "Main", "--accessToken", "tok123", "--uuid", "3f1c2a9b-7d4e-4f6a-8b0c-1d2e3f4a5b6c",
        ], psi.ArgumentList);
        Assert.Equal(_dir, psi.WorkingDirectory);
    }

    [Fact]
    public void BuildRefusesAnUnknownPlaceholderAndAPackWithoutAgent()
    {
        // An unrecognised placeholder fails the build instead of being passed through literally.
        Assert.Throws<LaunchException>(() => LaunchBuilder.Build(M(["${nope}"]), Steve, new(_dir, 2048)));
        // Files[..3] keeps only the client jar and the two libraries, so the auth agent is missing
        // and the build is refused.
        Assert.Throws<LaunchException>(() => LaunchBuilder.Build(M(files: Files[..3]), Steve, new(_dir, 2048)));
    }

    [Fact]
    public void BuildKeepsTheHeapFloorAndAddsWindowFlagsOnlyWhereTheReleaseLacksThem()
    {
        var o = new LaunchOptions(_dir, 300, Width: 800, Height: 600, Fullscreen: true);
        // With no game arguments in the release, width, height and fullscreen are all appended
        // after the main class.
        var added = LaunchBuilder.Build(M([]), Steve, o).ArgumentList;
        Assert.Equal(["-Xms512M", "-Xmx512M"], added.Take(2));
        Assert.Equal(["--width", "800", "--height", "600", "--fullscreen"], added.TakeLast(5));

        // When the release already has --width and --fullscreen, the placeholder is filled with
        // 800 and nothing is appended; --height is not added either.
        var own = LaunchBuilder.Build(M(["--width", "${resolution_width}", "--fullscreen"]), Steve, o).ArgumentList;
        Assert.Equal(["Main", "--width", "800", "--fullscreen"], own.TakeLast(4));
    }

    /// <summary>
    /// A double trailing slash is trimmed, while a null site, a non-HTTP scheme or a semicolon in
    /// the URL yields an empty string, so the skin agent gets no site.
    /// </summary>
    [Theory]
    [InlineData("https://site.example//", "=site=https://site.example")]
    [InlineData(null, "")]
    [InlineData("ftp://site.example", "")]
    [InlineData("https://site.example/a;b", "")]
    public void AgentArgsPassOnlyAPlainHttpSite(string? site, string expected) =>
        Assert.Equal(expected, LaunchBuilder.AgentArgs(site));

    [Fact]
    public void ResolveJavaTakesThePacksRuntimeAndMakesItExecutable()
    {
        Directory.CreateDirectory(At("runtime/bin"));
        // The file is written without an execute bit, so the mode check below shows ResolveJava
        // adding UserExecute; the fallback path does not exist, which proves the pack runtime was
        // chosen.
        File.WriteAllText(At("runtime/bin/java"), "");
        Assert.Equal(At("runtime/bin/java"), LaunchBuilder.ResolveJava(_dir, "/nowhere/java", 17, windows: false));
        Assert.True(OperatingSystem.IsWindows() || File.GetUnixFileMode(At("runtime/bin/java")).HasFlag(UnixFileMode.UserExecute));
        // With no runtime under the folder and a fallback that does not exist, resolution throws.
        Assert.Throws<LaunchException>(() => LaunchBuilder.ResolveJava(At("empty"), "/nowhere/java", 17, windows: false));
    }

    [Fact]
    public void DescribeMasksTheTokenAndQuotesSpaces()
    {
        var psi = new System.Diagnostics.ProcessStartInfo("java") { ArgumentList = { "--accessToken", "tok123", "a b" } };
        // The session's token is replaced by *** and an argument containing a space is wrapped in
        // double quotes.
        Assert.Equal("java --accessToken *** \"a b\"", LaunchBuilder.Describe(psi, Steve));
    }

    [Fact]
    public async Task StartLogsTheCommandLineAndTheGamesOutputWithTheTokenMasked()
    {
        Directory.CreateDirectory(At("runtime/bin"));
        // A fake java shell script echoes its arguments, prints the token to stderr, and starts a
        // background job that prints late after the script itself has exited; running it depends
        // on /bin/sh.
        File.WriteAllText(At("runtime/bin/java"), "#!/bin/sh\necho \"game got $*\"\necho \"error tok123\" >&2\n(sleep 0.3; echo late) &\n");
        var psi = LaunchBuilder.Build(M(), Steve, new LaunchOptions(_dir, 1024));

        using var game = GameProcess.Start(psi, Steve);
        await game.WaitForExitAsync();
        Assert.Equal(0, game.ExitCode);

        // The log lives under logs in the game folder, and both stdout and stderr pass through the
        // same token masking.
        var log = await File.ReadAllTextAsync(At("logs/launcher-latest.log"));
        Assert.Contains(LaunchBuilder.Describe(psi, Steve), log);
        Assert.Contains("game got -Xms1024M", log);
        Assert.Contains("--accessToken *** --uuid", log);
        Assert.Contains("error ***", log);
        Assert.DoesNotContain("tok123", log);
        // Output that comes after the game has exited still reaches the log.
        Assert.Contains("late", log);
    }

    /// <summary>
    /// A window that fits is unchanged. 1920x1080 on a 1920x1040 work area shrinks to 1904x1001, a
    /// 600x400 work area still yields 640x480, and an unknown work area leaves the size alone.
    /// </summary>
    [Theory]
    [InlineData(1280, 720, 1920, 1040, 1280, 720, false)]
    [InlineData(1920, 1080, 1920, 1040, 1904, 1001, true)]
    [InlineData(1920, 1080, 600, 400, 640, 480, true)]
    [InlineData(1920, 1080, null, null, 1920, 1080, false)]
    public void FitShrinksTheWindowToTheWorkArea(int w, int h, int? ww, int? wh, int fw, int fh, bool fit) =>
        Assert.Equal(new WindowFit(fw, fh, fit), GameWindow.Fit(w, h, ww, wh));

    [Fact]
    public void ShouldRenameOnlyTheGamesOwnTitle()
    {
        // Only a non-empty title that is neither the brand name already nor an unrelated window
        // title gets renamed.
        Assert.True(GameWindow.ShouldRename("Minecraft 1.20.1", "Craftia"));
        Assert.False(GameWindow.ShouldRename("", "Craftia"));
        Assert.False(GameWindow.ShouldRename("Craftia", "Craftia"));
        Assert.False(GameWindow.ShouldRename("Other", "Craftia"));
    }
}
