using System.Diagnostics;

namespace Launcher.Core.Launch;

/// <summary>
/// Запуск Java: командная строка, stdout и stderr пишутся в <c>logs/launcher-latest.log</c> (токен замаскирован).
/// </summary>
public static class GameProcess
{
    public static Process Start(ProcessStartInfo psi, Api.Session s)
    {
        var logsDir = Path.Combine(psi.WorkingDirectory, "logs");
        Directory.CreateDirectory(logsDir);
        // The log is overwritten on each launch. AutoFlush keeps lines on disk without an explicit
        // flush.
        var log = new StreamWriter(Path.Combine(logsDir, "launcher-latest.log"), append: false) { AutoFlush = true };
        log.WriteLine($"[launcher] {DateTimeOffset.Now:O} {LaunchBuilder.Describe(psi, s)}");
        Process game;
        try { game = Process.Start(psi) ?? throw new LaunchException("Не удалось запустить Java"); }
        catch (System.ComponentModel.Win32Exception e)
        {
            log.Dispose();
            throw new LaunchException($"Не удалось запустить Java ({psi.FileName}): {e.Message}. Установите Java или укажите путь к ней в настройках.");
        }
        void Read(object? _, DataReceivedEventArgs e)
        {
            if (e.Data is null) return;
            // Output and error events can arrive on different threads. The lock also orders writes
            // against disposal on exit.
            lock (log) log.WriteLine(e.Data.Replace(s.AccessToken, "***"));
        }
        game.OutputDataReceived += Read;
        game.ErrorDataReceived += Read;
        // This is needed for Exited to fire, and Exited is what closes the log.
        game.EnableRaisingEvents = true;
        // Exited can come before the last output lines: WaitForExitAsync also waits for both streams to end.
        game.Exited += async (_, _) => { await game.WaitForExitAsync(); lock (log) log.Dispose(); };
        game.BeginOutputReadLine();
        game.BeginErrorReadLine();
        return game;
    }
}
