/*
 * Fetches http and https images into a cache folder under the given root, naming each file by the
 * SHA-256 hex of its URL. A file younger than maxAge is returned without a request, and an older
 * one is revalidated with its stored ETag. When the server returns an error, the body is too large
 * or the request fails, the older copy is returned if there is one, else null.
 */
namespace Launcher.Core.Storage;

// дисковый кэш картинок по URL: свежесть по времени файла, ревалидация по ETag
public sealed class AssetCache(HttpClient http, string root, long maxBytes = 16L << 20)
{
    public string Dir { get; } = Path.Combine(root, "cache");

    public static string KeyOf(string url) => Convert.ToHexStringLower(
        System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(url)));

    /// <summary>
    /// maxBytes defaults to 16L &lt;&lt; 20, which is 16,777,216 bytes.
    /// </summary>
    public async Task<string?> GetAsync(string url, TimeSpan maxAge, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) return null;
        Directory.CreateDirectory(Dir);
        var path = Path.Combine(Dir, KeyOf(url));
        var etagPath = path + ".etag";
        var exists = File.Exists(path);
        // For example, with a maxAge of one hour, a file written 20 minutes ago is returned
        // straight away.
        if (exists && DateTime.UtcNow - File.GetLastWriteTimeUtc(path) < maxAge) return path;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, uri);
            if (exists && File.Exists(etagPath)) req.Headers.TryAddWithoutValidation("If-None-Match", File.ReadAllText(etagPath));
            using var res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            // A 304 restarts the maxAge window by touching the file's write time.
            if (res.StatusCode == System.Net.HttpStatusCode.NotModified && exists) { File.SetLastWriteTimeUtc(path, DateTime.UtcNow); return path; }
            if (!res.IsSuccessStatusCode) return exists ? path : null;
            if (res.Content.Headers.ContentLength > maxBytes) return exists ? path : null;
            var tmp = path + ".tmp";
            await using (var src = await res.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var dst = File.Create(tmp))
            {
                var buffer = new byte[81920];
                long total = 0;
                for (int r; (r = await src.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0;)
                {
                    total += r;
                    if (total > maxBytes) break; // Content-Length может отсутствовать или врать
                    await dst.WriteAsync(buffer.AsMemory(0, r), ct).ConfigureAwait(false);
                }
                // The stream is disposed before deleting so the partial temp file is not held
                // open.
                if (total > maxBytes) { dst.Dispose(); File.Delete(tmp); return exists ? path : null; }
            }
            File.Move(tmp, path, overwrite: true);
            // The ETag is stored as its full header text, quotes included, and sent back
            // unchanged.
            if (res.Headers.ETag is { } et) File.WriteAllText(etagPath, et.ToString());
            else if (File.Exists(etagPath)) File.Delete(etagPath);
            return path;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException) { return exists ? path : null; }
    }

    public long Clear()
    {
        if (!Directory.Exists(Dir)) return 0;
        long freed = 0;
        foreach (var f in Directory.EnumerateFiles(Dir))
        {
            // Etag and temp files are removed too; an IOException on one file does not stop the
            // rest.
            try { freed += new FileInfo(f).Length; File.Delete(f); } catch (IOException) { }
        }
        return freed;
    }
}
