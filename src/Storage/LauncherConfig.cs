namespace Launcher.Core.Storage;

/// <summary>
/// Конфигурация лаунчера: адрес API и имя папки данных.
/// </summary>
public sealed record LauncherConfig(string ApiUrl, string DataDirName = "platform-launcher");
