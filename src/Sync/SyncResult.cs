namespace Launcher.Core.Sync;

/// <summary>Итог синхронизации: файлов в манифесте, скачано, удалено лишних и скачано байт.</summary>
public sealed record SyncResult(int Files, int Downloaded, int Removed, long BytesDownloaded);
