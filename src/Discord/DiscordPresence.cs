/*
 * Keeps one lazily opened connection to the local Discord client and sends SET_ACTIVITY frames
 * over it, then waits for the reply that echoes the request's nonce. SetAsync holds a one-slot
 * semaphore across open, write and read, so only one call at a time touches the shared _stream.
 * OpenAsync, ReplyAsync and DropAsync run under that lock. Any failure drops the stream, so the
 * next SetAsync reconnects and repeats the handshake. The connector can be injected; by default
 * ConnectAsync tries named pipes on Windows and Unix domain sockets elsewhere.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Launcher.Core.Discord;

public sealed class DiscordPresence : IAsyncDisposable
{
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);

    readonly string _appId;
    /// <summary>
    /// Returns null when no client is reachable, and SetAsync then reports false instead of
    /// throwing.
    /// </summary>
    readonly Func<CancellationToken, Task<Stream?>> _connect;
    readonly SemaphoreSlim _lock = new(1, 1);
    Stream? _stream;

    public DiscordPresence(string appId, Func<CancellationToken, Task<Stream?>>? connect = null)
    {
        _appId = appId;
        _connect = connect ?? ConnectAsync;
    }

    // true, если Discord это принял. presence == null очищает статус.
    public async Task<bool> SetAsync(int pid, Presence? presence, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Таймаут общий на открытие канала и ответ: без клиента вызов не подвиснет.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The three-second budget covers reconnecting, the handshake, the write and the whole
            // reply wait. For example, if the client never sends the nonce back, cts cancels and
            // the catch drops the stream. Because the caller's ct was not cancelled, the call
            // returns false.
            cts.CancelAfter(Timeout);
            try
            {
                if (_stream is null && !await OpenAsync(cts.Token).ConfigureAwait(false))
                    return false;

                // Ответ обязан повторить nonce: иначе зачислился бы чужой кадр.
                var nonce = Guid.NewGuid().ToString("N");
                var frame = new JsonObject
                {
                    ["cmd"] = "SET_ACTIVITY",
                    ["args"] = new JsonObject { ["pid"] = pid, ["activity"] = presence is null ? null : DiscordIpc.Activity(presence) },
                    ["nonce"] = nonce,
                };
                // _stream is not null here: either it already existed, or OpenAsync has just set
                // it and returned true.
                await _stream!.WriteAsync(DiscordIpc.Encode(DiscordIpc.OpFrame, frame.ToJsonString()), cts.Token).ConfigureAwait(false);

                var reply = await ReplyAsync(r => (string?)r["nonce"] == nonce, cts.Token).ConfigureAwait(false);
                // A null reply (Discord sent CLOSE) or an ERROR event both count as rejection.
                // After ERROR the stream stays open for the next call.
                return reply is not null && (string?)reply["evt"] != "ERROR";
            }
            catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException
                                         or System.Text.Json.JsonException or SocketException)
            {
                // Канал закрываем при любом сбое, и при отмене тоже: кадр мог остаться недописанным или
                // недочитанным. Следующий вызов откроет его заново. Отмену вызывающего пробрасываем.
                await DropAsync().ConfigureAwait(false);
                // Only the caller's own cancellation is rethrown; the internal timeout ends in
                // false.
                if (ct.IsCancellationRequested) throw;
                return false;
            }
        }
        finally { _lock.Release(); }
    }

    async Task<bool> OpenAsync(CancellationToken ct)
    {
        // The field is assigned before the handshake because ReplyAsync and DropAsync work on the
        // field, not on a local.
        _stream = await _connect(ct).ConfigureAwait(false);
        if (_stream is null)
            return false;

        var handshake = new JsonObject { ["v"] = 1, ["client_id"] = _appId };
        await _stream.WriteAsync(DiscordIpc.Encode(DiscordIpc.OpHandshake, handshake.ToJsonString()), ct).ConfigureAwait(false);

        // Ждём READY; если канал закрыли раньше, закрываем и мы.
        if (await ReplyAsync(r => (string?)r["evt"] == "READY", ct).ConfigureAwait(false) is not null)
            return true;

        // This is reached after ReplyAsync saw CLOSE and already dropped the stream. A second drop
        // does nothing because the field is already null.
        await DropAsync().ConfigureAwait(false);
        return false;
    }

    // Читает кадры до первого подходящего: на PING отвечает PONG, на CLOSE
    // закрывает канал и возвращает null.
    async Task<JsonNode?> ReplyAsync(Func<JsonNode, bool> match, CancellationToken ct)
    {
        while (true)
        {
            var (op, body) = await DiscordIpc.ReadAsync(_stream!, ct).ConfigureAwait(false);
            switch (op)
            {
                case DiscordIpc.OpPing:
                    // The PONG sends back the PING body unchanged.
                    await _stream!.WriteAsync(DiscordIpc.Encode(DiscordIpc.OpPong, body), ct).ConfigureAwait(false);
                    break;
                case DiscordIpc.OpClose:
                    await DropAsync().ConfigureAwait(false); // Discord закрыл канал: следующий вызов переоткроет
                    return null;
                case DiscordIpc.OpFrame:
                    // Frames that fail the predicate, such as unrelated events or replies with
                    // another nonce, are skipped and reading continues. Malformed JSON throws
                    // JsonException, which SetAsync catches.
                    if (JsonNode.Parse(body) is { } node && match(node)) return node;
                    break;
            }
        }
    }

    async Task DropAsync()
    {
        var s = _stream;
        if (s is not null)
        {
            // The field is cleared before disposal is awaited, so any later DropAsync finds null
            // and does nothing.
            _stream = null;
            await s.DisposeAsync().ConfigureAwait(false);
        }
    }

    // Десять стандартных каналов discord-ipc-0..9; на Unix — ещё подпапки Flatpak/Snap.
    static async Task<Stream?> ConnectAsync(CancellationToken ct)
    {
        for (var n = 0; n < 10; n++)
        {
            if (OperatingSystem.IsWindows())
            {
                var pipe = new NamedPipeClientStream(".", $"discord-ipc-{n}", PipeDirection.InOut, PipeOptions.Asynchronous);
                // Each pipe gets 200 ms, so with no client the ten attempts take roughly two
                // seconds, inside SetAsync's three-second budget.
                try { await pipe.ConnectAsync(200, ct).ConfigureAwait(false); return pipe; }
                catch (Exception e) when (e is TimeoutException or IOException)
                {
                    await pipe.DisposeAsync().ConfigureAwait(false);
                }
                catch (OperationCanceledException) { await pipe.DisposeAsync().ConfigureAwait(false); throw; }
            }
            else
            {
                foreach (var path in DiscordIpc.UnixSocketPaths(Environment.GetEnvironmentVariable, n))
                {
                    // A path with no file is skipped without creating a socket.
                    if (!File.Exists(path)) continue; // нет сокета — следующий путь
                    var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
                    try
                    {
                        await socket.ConnectAsync(new UnixDomainSocketEndPoint(path), ct).ConfigureAwait(false);
                        return new NetworkStream(socket, ownsSocket: true);
                    }
                    catch (SocketException)
                    {
                        socket.Dispose(); // есть файл, да никого не слушает — следующий путь
                    }
                    catch (OperationCanceledException) { socket.Dispose(); throw; }
                }
            }
        }
        return null;
    }

    public async ValueTask DisposeAsync()
    {
        // Taking the lock first lets an in-flight SetAsync finish before the stream is disposed.
        await _lock.WaitAsync().ConfigureAwait(false);
        try { await DropAsync().ConfigureAwait(false); }
        finally { _lock.Release(); }
        _lock.Dispose();
    }
}
