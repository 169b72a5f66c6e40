using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using Launcher.Core.Api;

namespace Launcher.Core.Sync;

/// <summary>
/// Синхронизация папки игры с эталонным манифестом. Прогресс отдаётся
/// с ограничением частоты.
/// </summary>
public sealed class FileSync
{
    /// <summary>Что синхронизируется целиком: лишнее в этих папках удаляется.</summary>
    public static readonly string[] ManagedDirs = ["mods", "libraries", "versions", "natives", "runtime", "agents"];

    private const string StateDir = ".launcher"; // скрытая служебная папка: кэш проверок

    // Paths compare ignoring case only where the file system does (Windows, macOS): elsewhere a
    // case-only rename in the manifest is a different file, and the old one is a stray.
    private static readonly StringComparer PathComparer =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    private readonly HttpClient _http;
    private readonly int _parallelism;
    private readonly long _intervalTicks;

    public FileSync(HttpClient http, int parallelism = 4, TimeSpan? progressInterval = null)
    {
        _http = http;
        _parallelism = parallelism;
        // The default of 100 ms is 1,000,000 ticks, and OnBytes compares against that tick value.
        _intervalTicks = (progressInterval ?? TimeSpan.FromMilliseconds(100)).Ticks;
    }

    /// <summary>
    /// Доводит папку до состояния манифеста. Неизвестные файлы в управляемых папках
    /// удаляются; `.` и `..` отклоняются доменными ограничениями манифеста — выход за пределы структурно невозможен.
    /// </summary>
    public async Task<SyncResult> SyncAsync(
        string gameDir,
        IReadOnlyList<ManifestFile> files,
        IProgress<SyncProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Normalising here means the expected set and the cleanup scan compare full paths in the
        // same form.
        var root = Path.GetFullPath(gameDir);
        Directory.CreateDirectory(Path.Combine(root, StateDir));
        var cachePath = Path.Combine(root, StateDir, "verified.json");
        var cache = LoadCache(cachePath);

        // ── 1. Проверка (последовательно, чтобы не нагружать диск параллельным чтением) ──
        var toDownload = new List<(ManifestFile File, string Target)>();
        // Comparison follows the file system's case rule, so cleanup won't delete a file whose
        // on-disk case differs from the manifest where the two are one file.
        var expected = new HashSet<string>(PathComparer);
        var i = 0;
        foreach (var f in files)
        {
            ct.ThrowIfCancellationRequested();
            var target = PathGuard.Resolve(root, f.Path);
            expected.Add(target);
            progress?.Report(new SyncProgress("check", ++i, files.Count, 0, 0, f.Path));

            if (!File.Exists(target))
            {
                toDownload.Add((f, target));
                continue;
            }
            // Files with Overwrite false are kept whatever their contents. Only missing ones get
            // downloaded.
            if (f.Overwrite && !await MatchesAsync(target, f, cache, ct))
                toDownload.Add((f, target));
        }

        // ── 2. Скачивание с проверкой контрольной суммы прямо в потоке ──
        var total = toDownload.Sum(d => d.File.Size);
        var streamed = 0L; // монотонный счётчик скачанных байт; живёт в замыкании ниже
        var lastReport = 0L;
        var filesDone = 0;
        var clock = Stopwatch.StartNew();
        // Downloads run in parallel and call this concurrently. All shared counters go through
        // Interlocked.
        void OnBytes(int n, string path)
        {
            var got = Interlocked.Add(ref streamed, n);
            var now = clock.Elapsed.Ticks;
            var last = Interlocked.Read(in lastReport);
            // редукция частоты: кадр только если прошло достаточно с прошлого
            if (progress == null || now - last < _intervalTicks) return;
            // CAS чтобы параллельные потоки не отправляли повторно тот же кадр
            if (Interlocked.CompareExchange(ref lastReport, now, last) != last) return;
            progress.Report(new SyncProgress("download", Volatile.Read(in filesDone), toDownload.Count, got, total, path));
        }
        using var gate = new SemaphoreSlim(_parallelism);

        await Task.WhenAll(toDownload.Select(async d =>
        {
            // Every task starts at once, but only _parallelism of them get past this point
            // together. Cancelling while waiting throws out of WhenAll.
            await gate.WaitAsync(ct);
            try
            {
                await DownloadAsync(d.File, d.Target, n => OnBytes(n, d.File.Path), ct);
                // Stamped after the move, so size and mtime describe the final file. Its hash was
                // already verified against the manifest.
                cache[d.Target] = Stamp(d.Target, d.File.Sha256);
                progress?.Report(new SyncProgress("download", Interlocked.Increment(ref filesDone), toDownload.Count,
                    Interlocked.Read(in streamed), total, d.File.Path));
            }
            finally { gate.Release(); }
        }));

        // ── 3. Чистка: то, чего нет в сборке, в управляемых папках удаляется ──
        var removed = 0;
        foreach (var dir in ManagedDirs.Select(d => Path.Combine(root, d)).Where(Directory.Exists))
            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                if (!expected.Contains(Path.GetFullPath(file)))
                {
                    // This also removes leftover .part files sitting in managed folders.
                    File.Delete(file);
                    cache.TryRemove(Path.GetFullPath(file), out _);
                    removed++;
                }

        // The cache is saved only when the whole run succeeds. If anything throws earlier, hashes
        // computed this run are lost.
        SaveCache(cachePath, cache);
        progress?.Report(new SyncProgress("done", files.Count, files.Count, total, total, null));
        return new SyncResult(files.Count, toDownload.Count, removed, total);
    }

    // ── внутренности ──

    /// <summary>Хеш считается один раз; дальше совпадение берётся из кэша по размеру и времени изменения.</summary>
    private static async Task<bool> MatchesAsync(string path, ManifestFile f, ConcurrentDictionary<string, CacheEntry> cache, CancellationToken ct)
    {
        var info = new FileInfo(path);
        if (info.Length != f.Size) return false;
        // A cached hash is reused only while both size and mtime are unchanged. Any edit to the
        // file forces a rehash.
        if (cache.TryGetValue(path, out var c) && c.Size == info.Length && c.MtimeTicks == info.LastWriteTimeUtc.Ticks)
            return string.Equals(c.Sha256, f.Sha256, StringComparison.OrdinalIgnoreCase);

        var sha = await HashFileAsync(path, ct);
        cache[path] = new CacheEntry(info.Length, info.LastWriteTimeUtc.Ticks, sha);
        return string.Equals(sha, f.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Потоковое скачивание с подсчётом хеша на лету. Временный файл рядом с целевым
    /// переименовывается после проверки; при сбое частичный файл удаляется.
    /// </summary>
    private async Task DownloadAsync(ManifestFile f, string target, Action<int> onBytes, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The random suffix lets concurrent writers to one target avoid colliding. CreateNew still
        // fails if the name exists.
        var tmp = $"{target}.{Guid.NewGuid():N}.part";
        try
        {
            using (var res = await _http.GetAsync(f.Url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                if (!res.IsSuccessStatusCode)
                    throw new SyncException($"{f.Path}: сервер файлов ответил {(int)res.StatusCode}");

                await using var src = await res.Content.ReadAsStreamAsync(ct);
                await using var dst = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[81920];
                long written = 0;
                int n;
                while ((n = await src.ReadAsync(buffer, ct)) > 0)
                {
                    written += n;
                    // Oversized bodies are stopped early. A short body is caught by the hash check
                    // instead.
                    if (written > f.Size)
                        throw new SyncException(f.Path + ": файл больше заявленного в манифесте");
                    sha.AppendData(buffer, 0, n);
                    await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                    onBytes(n);
                }
                if (!string.Equals(Convert.ToHexStringLower(sha.GetHashAndReset()), f.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new SyncException(f.Path + ": контрольная сумма не совпала — файл повреждён или подменён");
            }
            // This runs after the using block, so both streams are closed before the rename. The
            // target only ever receives verified bytes.
            File.Move(tmp, target, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file is gone, so this deletes only partial or
            // rejected downloads.
            if (File.Exists(tmp)) File.Delete(tmp);
        }
    }

    public static async Task<string> HashFileAsync(string path, CancellationToken ct = default)
    {
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        var hash = await SHA256.HashDataAsync(fs, ct);
        return Convert.ToHexStringLower(hash);
    }

    private static CacheEntry Stamp(string path, string sha)
    {
        var info = new FileInfo(path);
        return new CacheEntry(info.Length, info.LastWriteTimeUtc.Ticks, sha);
    }

    private static ConcurrentDictionary<string, CacheEntry> LoadCache(string path)
    {
        // A missing or unreadable cache yields an empty one, which only costs a rehash. The
        // comparer must be re-supplied because JSON does not carry it.
        try { return new(System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, CacheEntry>>(File.ReadAllText(path)) ?? new(), PathComparer); }
        catch { return new(PathComparer); }
    }

    private static void SaveCache(string path, ConcurrentDictionary<string, CacheEntry> cache)
    {
        // Writing to a temp file and then moving it avoids leaving a half-written verified.json.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(cache));
        File.Move(tmp, path, overwrite: true);
    }

    private sealed record CacheEntry(long Size, long MtimeTicks, string Sha256);
}
