/*
 * Tests DiscordPresence and the DiscordIpc helpers over a real connected Unix socket pair, with
 * the test playing the Discord side through ReadAsync and Encode. Answer scripts the usual
 * exchange: handshake, READY, a decoy frame with a foreign nonce, then the matching SET_ACTIVITY
 * reply. This shows that DiscordPresence waits for its own nonce and treats an evt of ERROR as
 * failure. Other tests cover reopening after a close, a missing client, the trimming in Activity,
 * the frame size limit, socket path order and the statuses from DiscordStatus.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Launcher.Core.Api;
using Launcher.Core.Discord;
using static Launcher.Core.Tests.Samples;

namespace Launcher.Core.Tests;

public class DiscordTests
{
    // Два конца соединённого Unix-сокета: один отдаётся DiscordPresence, на другом — тестовый собеседник.
    static async Task<(Stream Client, Stream Peer)> Pair()
    {
        // A fresh temp directory for each pair keeps socket paths from clashing between tests.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "ipc");
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        listener.Bind(new UnixDomainSocketEndPoint(path));
        listener.Listen();
        var client = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        await client.ConnectAsync(new UnixDomainSocketEndPoint(path));
        // Both sockets are wrapped with ownsSocket true, so disposing a stream also closes its
        // socket.
        return (new NetworkStream(client, true), new NetworkStream(await listener.AcceptAsync(), true));
    }

    static async Task Send(Stream s, int op, string json) => await s.WriteAsync(DiscordIpc.Encode(op, json));
    static async Task<JsonNode> Next(Stream s) => JsonNode.Parse((await DiscordIpc.ReadAsync(s, default)).Body)!;

    // Рукопожатие с READY, затем ответ на SET_ACTIVITY с его nonce и данным evt.
    static async Task<JsonNode> Answer(Stream peer, string evt, bool handshake = true)
    {
        if (handshake)
        {
            await Next(peer);
            await Send(peer, DiscordIpc.OpFrame, """{"cmd":"DISPATCH","evt":"READY"}""");
        }
        var frame = await Next(peer);
        // The decoy comes first. AnErrorReplyGivesFalse would pass as true if this frame were
        // taken, so the call must skip it and wait for its own nonce.
        await Send(peer, DiscordIpc.OpFrame, """{"nonce":"other"}""");
        // evt is spliced in as raw JSON, so callers pass null for success or "ERROR" with its
        // quotes.
        await Send(peer, DiscordIpc.OpFrame, $$"""{"cmd":"SET_ACTIVITY","evt":{{evt}},"nonce":"{{frame["nonce"]}}"}""");
        return frame;
    }

    [Fact]
    public async Task SetAsyncShowsTheStatusAndAnswersAPingOnTheWay()
    {
        var (client, peer) = await Pair();
        // The opener hands DiscordPresence the test's end of the socket instead of looking for a
        // running client.
        await using var presence = new DiscordPresence("app-1", _ => Task.FromResult<Stream?>(client));
        var set = presence.SetAsync(42, new Presence("SkyBlock", "Острова"));

        Assert.Equal("app-1", (string?)(await Next(peer))["client_id"]);
        // A PING arrives before READY, and DiscordPresence has to echo its body in a PONG while it
        // still waits on the handshake.
        await Send(peer, DiscordIpc.OpPing, """{"n":7}""");
        Assert.Equal((DiscordIpc.OpPong, """{"n":7}"""), await DiscordIpc.ReadAsync(peer, default));
        await Send(peer, DiscordIpc.OpFrame, """{"cmd":"DISPATCH","evt":"READY"}""");
        // The handshake was already answered by hand above, so Answer skips it.
        var frame = await Answer(peer, "null", handshake: false);

        Assert.True(await set);
        Assert.Equal(("SET_ACTIVITY", 42, "SkyBlock"),
            ((string?)frame["cmd"], (int)frame["args"]!["pid"]!, (string?)frame["args"]!["activity"]!["details"]));
    }

    [Fact]
    public async Task AnErrorReplyGivesFalse()
    {
        var (client, peer) = await Pair();
        await using var presence = new DiscordPresence("app-1", _ => Task.FromResult<Stream?>(client));
        var set = presence.SetAsync(42, null);
        await Answer(peer, "\"ERROR\"");
        Assert.False(await set);
    }

    [Fact]
    public async Task ACloseFromDiscordMakesTheNextCallOpenAgain()
    {
        var pairs = new[] { await Pair(), await Pair() };
        var opened = 0;
        // Each open takes the next pair, so opened counts the connections made.
        await using var presence = new DiscordPresence("app-1", _ => Task.FromResult<Stream?>(pairs[opened++].Client));

        var first = presence.SetAsync(1, null);
        await Next(pairs[0].Peer);
        // A close right after the handshake frame makes the pending call return false.
        await Send(pairs[0].Peer, DiscordIpc.OpClose, """{"code":4000}""");
        Assert.False(await first);

        var second = presence.SetAsync(1, null);
        await Answer(pairs[1].Peer, "null");
        Assert.True(await second);
        // The second call opened a new connection instead of reusing the closed one.
        Assert.Equal(2, opened);
    }

    [Fact]
    public async Task NoClientGivesFalse()
    {
        // The opener yields no stream, and SetAsync returns false instead of throwing.
        await using var presence = new DiscordPresence("app-1", _ => Task.FromResult<Stream?>(null));
        Assert.False(await presence.SetAsync(1, null));
    }

    [Fact]
    public void ActivityDropsWhatDiscordWouldRefuse()
    {
        var a = DiscordIpc.Activity(new Presence("x", new string('s', 200), LargeImage: "http://img", LargeText: "Caption",
            Buttons: [new("Site", "http://s"), new("  ", "https://blank"), new("One", "https://1"), new("Two", "https://2"), new("Three", "https://3")]));
        // A one-character details is dropped and state is cut to 128 characters. Assets vanish for
        // a non-https image. Buttons are kept only with https URLs and non-blank labels, at most
        // two: "Site" and the blank one go, One and Two stay, Three is cut.
        Assert.Null(a["details"]);
        Assert.Equal(128, ((string)a["state"]!).Length);
        Assert.Null(a["assets"]);
        Assert.Equal(["https://1", "https://2"], a["buttons"]!.AsArray().Select(b => (string)b!["url"]!));

        var withImage = DiscordIpc.Activity(new Presence("Sky", "Block", LargeImage: "https://img", LargeText: "Caption"));
        Assert.Equal("""{"large_image":"https://img","large_text":"Caption"}""", withImage["assets"]!.ToJsonString());
    }

    [Fact]
    public async Task FramesRoundTripAndAnOversizedOneIsRefused()
    {
        var frame = DiscordIpc.Encode(DiscordIpc.OpFrame, """{"t":"ё"}""");
        // A frame is an 8-byte header plus the UTF-8 body, so the two-byte ё counts as two.
        Assert.Equal(8 + Encoding.UTF8.GetByteCount("""{"t":"ё"}"""), frame.Length);
        Assert.Equal((DiscordIpc.OpFrame, """{"t":"ё"}"""), await DiscordIpc.ReadAsync(new MemoryStream(frame), default));

        var huge = new byte[8];
        // Bytes 4 to 7 of the header hold the length. A declared length of 2 MiB is refused with
        // IOException.
        BitConverter.TryWriteBytes(huge.AsSpan(4), 2 * 1024 * 1024);
        await Assert.ThrowsAsync<IOException>(() => DiscordIpc.ReadAsync(new MemoryStream(huge), default));
    }

    [Fact]
    public void UnixSocketPathsGoFromTheEnvironmentToTmp()
    {
        // XDG_RUNTIME_DIR comes first with its trailing slash dropped. TMPDIR names the same
        // directory and adds nothing, the empty TEMP is skipped, and /tmp comes last. Each base
        // gives a plain path, an app/com.discordapp.Discord path and a snap.discord path, each
        // ending in the index 3.
        var env = new Dictionary<string, string?> { ["XDG_RUNTIME_DIR"] = "/run/user/1000/", ["TMPDIR"] = "/run/user/1000", ["TEMP"] = "" };
        Assert.Equal(
        [
            "/run/user/1000/discord-ipc-3", "/run/user/1000/app/com.discordapp.Discord/discord-ipc-3", "/run/user/1000/snap.discord/discord-ipc-3",
            "/tmp/discord-ipc-3", "/tmp/app/com.discordapp.Discord/discord-ipc-3", "/tmp/snap.discord/discord-ipc-3",
        ], DiscordIpc.UnixSocketPaths(name => env.GetValueOrDefault(name), 3));
    }

    /// <summary>
    /// Builds a pack summary in which only kind and tagline change between calls.
    /// </summary>
    static PackSummary Pack(string kind, string? tagline) =>
        new("sky", "SkyBlock", "g", "1.20.1", "fabric", 17, 2048, new("1", "ab", DateTimeOffset.UnixEpoch), 5, kind, Tagline: tagline);

    [Fact]
    public void StatusForTheGameAndTheLauncher()
    {
        var since = DateTimeOffset.UnixEpoch;
        var game = DiscordStatus.ForGame(Brand(new("1")), Pack("minigame", "Острова в небе"), since)!;
        // Details is the pack title and State the tagline. The large image is the branding mark,
        // with the project name as its text.
        Assert.Equal(("SkyBlock", "Острова в небе", "https://mark", "Craftia"), (game.Details, game.State, game.LargeImage, game.LargeText));
        Assert.Equal(["https://site.example", "https://site.example/download"], game.Buttons!.Select(b => b.Url));
        // A blank tagline falls back to a label for the pack kind.
        Assert.Equal("Модовый сервер", DiscordStatus.ForGame(Brand(new("1")), Pack("modded", " "), since)!.State);
        // With Brand(null), both ForGame and ForLauncher give null.
        Assert.Null(DiscordStatus.ForGame(Brand(null), Pack("modded", null), since));

        Assert.Equal("В лаунчере", DiscordStatus.ForLauncher(Brand(new("1")), since)!.Details);
        Assert.Null(DiscordStatus.ForLauncher(Brand(null), since));
    }
}
