// Заглушка настольного клиента Discord: stand-in for its local IPC on a Unix socket, started with the
// back-end stub. Answers the handshake, SET_ACTIVITY and PING the way DiscordPresence expects, and
// prints each status it is given.
using System.Net.Sockets;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Launcher.Core.Discord;

namespace Launcher.Stubs;

sealed class DiscordStub : BackgroundService
{
    static readonly JsonSerializerOptions Readable = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Тот же первый путь, что перебирает DiscordPresence.
        var path = DiscordIpc.UnixSocketPaths(Environment.GetEnvironmentVariable, 0).First();
        File.Delete(path); // сокет от прошлого запуска
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        listener.Bind(new UnixDomainSocketEndPoint(path));
        listener.Listen();
        Console.WriteLine($"Discord stand-in: {path}");
        try
        {
            while (true) _ = ServeAsync(new NetworkStream(await listener.AcceptAsync(ct), ownsSocket: true), ct);
        }
        catch (OperationCanceledException) { }
        finally { File.Delete(path); }
    }

    static async Task ServeAsync(NetworkStream s, CancellationToken ct)
    {
        await using var _ = s;
        try
        {
            while (true)
            {
                var (op, body) = await DiscordIpc.ReadAsync(s, ct);
                var msg = op is DiscordIpc.OpHandshake or DiscordIpc.OpFrame ? JsonNode.Parse(body) : null;
                var cmd = msg?["cmd"]?.ToString();
                switch (op)
                {
                    // This stub refuses only a missing client_id. The Discord client also closes
                    // with 4000 for an id that is not a registered application.
                    case DiscordIpc.OpHandshake when (msg?["client_id"]) is null:
                        await Send(s, DiscordIpc.OpClose, new JsonObject { ["code"] = 4000, ["message"] = "Invalid client ID" }, ct);
                        return;
                    case DiscordIpc.OpHandshake:
                        // READY here carries only v. The Discord client's READY also sends config
                        // and the signed-in user.
                        await Send(s, DiscordIpc.OpFrame, new JsonObject { ["cmd"] = "DISPATCH", ["evt"] = "READY", ["data"] = new JsonObject { ["v"] = 1 } }, ct);
                        break;
                    case DiscordIpc.OpFrame when cmd == "SET_ACTIVITY":
                        var nonce = msg!["nonce"]?.ToString();
                        if (msg["args"]?["pid"] is null)
                        {
                            await Send(s, DiscordIpc.OpFrame, new JsonObject { ["cmd"] = "SET_ACTIVITY", ["evt"] = "ERROR", ["nonce"] = nonce,
                                ["data"] = new JsonObject { ["code"] = 4000, ["message"] = "Missing pid" } }, ct);
                            break;
                        }
                        var activity = msg["args"]!["activity"];
                        Console.WriteLine(activity is null
                            ? $"Discord stand-in: status cleared (pid {msg["args"]!["pid"]})"
                            : $"Discord stand-in: status of pid {msg["args"]!["pid"]}: {activity.ToJsonString(Readable)}");
                        await Send(s, DiscordIpc.OpFrame, new JsonObject { ["cmd"] = "SET_ACTIVITY", ["data"] = activity?.DeepClone(), ["evt"] = null, ["nonce"] = nonce }, ct);
                        break;
                    case DiscordIpc.OpPing:
                        await s.WriteAsync(DiscordIpc.Encode(DiscordIpc.OpPong, body), ct);
                        break;
                }
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or JsonException) { }
    }

    static async Task Send(Stream s, int op, JsonObject body, CancellationToken ct) =>
        await s.WriteAsync(DiscordIpc.Encode(op, body.ToJsonString()), ct);
}
