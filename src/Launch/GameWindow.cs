using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Launcher.Core.Launch;

/// <summary>Подгонка начального размера окна под рабочую область монитора.</summary>
public static class GameWindow
{
    // рамка и заголовок окна вокруг клиентской области игры
    public const int ChromeWidth = 16;
    public const int ChromeHeight = 39;

    /// <summary>
    /// Размеры как есть, если какой-то из них не задан или окно с рамкой влезает в рабочую область.
    /// Иначе окно ужимается до рабочей области (не меньше 640×480), и в результате ставится признак подгонки.
    /// </summary>
    public static WindowFit Fit(int? width, int? height, int? workWidth, int? workHeight)
    {
        // If any size is unknown, the input comes back unchanged with the fit flag off.
        if (width is not { } w || height is not { } h || workWidth is not { } ww || workHeight is not { } wh)
            return new(width, height, false);
        if (w + ChromeWidth <= ww && h + ChromeHeight <= wh)
            return new(w, h, false);
        // Example: 1920×1080 on a 1920×1040 work area gives 1904×1001. The 640×480 floor still
        // applies when the work area is smaller than that.
        return new(
            Math.Max(640, Math.Min(w, ww - ChromeWidth)),
            Math.Max(480, Math.Min(h, wh - ChromeHeight)),
            true);
    }

    #region Win32
    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    private static extern bool ShowWindow(nint hWnd, int cmd);

    [DllImport("user32.dll", EntryPoint = "SetWindowTextW", CharSet = CharSet.Unicode)]
    private static extern bool SetWindowTextW(nint hWnd, string text);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextW(nint hWnd, System.Text.StringBuilder text, int maxCount);

    private const int SW_MAXIMIZE = 3;
    #endregion

    /// <summary>
    /// Ждёт главное окно игры (до 240 проверок раз в 500 мс) и меняет заголовок «Minecraft…» на <paramref name="title"/>,
    /// повторяя, если игра вернула свой. <paramref name="maximize"/> разворачивает окно нативно (ShowWindow SW_MAXIMIZE).
    /// </summary>
    public static async Task RenameWhenShownAsync(Process game, string title, bool maximize = false, CancellationToken ct = default)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(title)) return;
        var renamed = false;
        // Without maximize this starts true, so ShowWindow is never called.
        var maximized = !maximize;
        // 240 checks at 500 ms put an upper bound of about two minutes on the wait.
        for (var i = 0; i < 240 && !ct.IsCancellationRequested; i++)
        {
            try
            {
                if (game.HasExited) break;
                game.Refresh();
                var window = game.MainWindowHandle;
                if (window != nint.Zero)
                {
                    if (!maximized)
                    {
                        ShowWindow(window, SW_MAXIMIZE);
                        maximized = true;
                    }
                    var read = Read(window);
                    // The rename repeats whenever the game puts back a title starting with
                    // "Minecraft".
                    if (ShouldRename(read, title))
                    {
                        SetWindowTextW(window, title);
                        renamed = true;
                    }
                    // заголовок уже переименован и держится достаточно долго — следить дальше не нужно
                    else if (renamed && read == title && i > 40) break;
                }
            }
            catch (InvalidOperationException) { break; } // процесс завершён
            // Cancelling during the delay throws out of the method instead of ending the loop
            // quietly.
            await Task.Delay(500, ct).ConfigureAwait(false);
        }
    }

    private static string Read(nint h)
    {
        // Titles are read through a 256-character buffer, so longer ones come back cut short.
        var sb = new System.Text.StringBuilder(256);
        GetWindowTextW(h, sb, sb.Capacity);
        return sb.ToString();
    }

    /// <summary>Переименовать ли окно: это именно «Minecraft*» (пустое — окно ещё не создано, ждём).</summary>
    public static bool ShouldRename(string current, string desired) =>
        !string.IsNullOrEmpty(current) && current != desired &&
        current.StartsWith("Minecraft", StringComparison.Ordinal);
}
