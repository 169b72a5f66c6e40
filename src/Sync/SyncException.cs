namespace Launcher.Core.Sync;

// Ошибка синхронизации: путь вне папки игры, сбой сервера файлов, неверная контрольная сумма.
public sealed class SyncException(string message) : Exception(message);
