namespace Launcher.Core.Sync;

/// <summary>
/// Кадр прогресса: фаза ("check", "download", "done"), файлы готовы из файлов фазы, байты из всех
/// байт к скачиванию и текущий файл (null на "done").
/// </summary>
public sealed record SyncProgress(string Phase, int FilesDone, int FilesTotal, long BytesDone, long BytesTotal, string? CurrentFile);
