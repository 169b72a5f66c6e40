using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Launcher.Core.Discord;

// Протокол локального IPC Discord'а: канал из лаунчера в его настольное
// приложение, чтобы выставлять игровой статус «Играет в …». Кадры
// и сборка SET_ACTIVITY; сам транспорт — в соседнем файле.
//
// Кадр: Int32 op | Int32 длина | тело в UTF-8, оба поля little-endian.
public static class DiscordIpc
{
    public const int OpHandshake = 0;
    public const int OpFrame = 1;
    public const int OpClose = 2;
    public const int OpPing = 3;
    public const int OpPong = 4;

    // Кадр больше мегабайта считаем испорченным.
    const int MaxFrame = 1024 * 1024;

    public static byte[] Encode(int op, string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        // The header is 8 bytes, so a 20-byte UTF-8 body makes a 28-byte frame. The length field
        // counts bytes, not characters.
        var frame = new byte[8 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, op);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), body.Length);
        body.CopyTo(frame, 8);
        return frame;
    }

    public static async Task<(int Op, string Body)> ReadAsync(Stream s, CancellationToken ct)
    {
        var head = new byte[8];
        await s.ReadExactlyAsync(head, ct).ConfigureAwait(false);
        var op = BinaryPrimitives.ReadInt32LittleEndian(head);
        var length = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(4));
        // The length is checked before allocating, so a corrupt header cannot request a huge or
        // negative buffer.
        if (length < 0 || length > MaxFrame)
            throw new IOException($"Discord: кадр {length} байт");
        var body = new byte[length];
        await s.ReadExactlyAsync(body, ct).ConfigureAwait(false);
        return (op, Encoding.UTF8.GetString(body));
    }

    // Поля, которые Discord не принимает (пустая строка, не-HTTPS картинка, лишняя
    // кнопка), его отвергают целиком: весь SET_ACTIVITY с ошибкой. Режем их на входе.
    public static JsonObject Activity(Presence p)
    {
        var a = new JsonObject { ["type"] = 0 }; // «Играет»
        if (Text(p.Details) is { } d) a["details"] = d;
        if (Text(p.State) is { } st) a["state"] = st;
        // Discord считает прошедшее время сам, от start.
        if (p.Since is { } since)
            a["timestamps"] = new JsonObject { ["start"] = since.ToUnixTimeMilliseconds() };

        var assets = new JsonObject();
        if (Https(p.LargeImage) is { } img) assets["large_image"] = img;
        // The caption is only sent together with an image. Without an image it is dropped.
        if (assets.Count > 0 && Text(p.LargeText) is { } alt) assets["large_text"] = alt;
        if (assets.Count > 0) a["assets"] = assets;

        var buttons = new JsonArray();
        foreach (var b in p.Buttons ?? [])
        {
            if (buttons.Count == 2) break; // платформа допускает только две
            // Buttons with a non-HTTPS URL or a blank label are skipped and do not use up one of
            // the two slots.
            if (Https(b.Url) is { } u && !string.IsNullOrWhiteSpace(b.Label))
                buttons.Add(new JsonObject { ["label"] = Cut(b.Label.Trim(), 32), ["url"] = u });
        }
        if (buttons.Count > 0) a["buttons"] = buttons;
        return a;
    }

    static string? Text(string? s)
    {
        var t = s?.Trim();
        return t is { Length: >= 2 } ? Cut(t, 128) : null; // короче двух знаков Discord не принимает
    }

    static string Cut(string s, int max) => s.Length > max ? s[..max] : s;

    /// <summary>
    /// Returns the caller's string unchanged. Relative URLs, URLs over 512 characters and null all
    /// give null.
    /// </summary>
    static string? Https(string? url) =>
        url is { Length: <= 512 } && Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps
            ? url
            : null;

    // Где ждёт клиент: каталоги из XDG_RUNTIME_DIR/TMPDIR/TMP/TEMP, затем /tmp,
    // в каждом ещё подпапки Flatpak и Snap. Пути от окружения — чистая функция,
    // проверяется без настоящего окружения.
    public static IEnumerable<string> UnixSocketPaths(Func<string, string?> env, int n)
    {
        // Unset or empty variables are skipped. Trimming the slash lets "/run/x/" and "/run/x"
        // merge in Distinct. /tmp is always tried last. For n = 0, each directory d yields
        // d/discord-ipc-0, d/app/com.discordapp.Discord/discord-ipc-0 and
        // d/snap.discord/discord-ipc-0.
        var dirs = new[] { "XDG_RUNTIME_DIR", "TMPDIR", "TMP", "TEMP" }
            .Select(env).Where(d => !string.IsNullOrEmpty(d)).Select(d => d!.TrimEnd('/')).Append("/tmp").Distinct();
        foreach (var d in dirs)
            foreach (var sub in new[] { "", "/app/com.discordapp.Discord", "/snap.discord" })
                yield return $"{d}{sub}/discord-ipc-{n}";
    }
}
