// Пример: путь лаунчера на Launcher.Core против заглушек из stubs/ — брендинг, вход, профиль,
// новости, сборки, синхронизация файлов, запуск игры и статус Discord'а.
//   example <логин> <пароль> [сборка] | example | example logout
using Launcher.Core.Api;
using Launcher.Core.Discord;
using Launcher.Core.Launch;
using Launcher.Core.Storage;
using Launcher.Core.Sync;

// Runs the whole launcher flow as a console program. It loads config, storage and settings and
// fetches branding, then either logs out or gets a session, from a password login or from a saved
// session that is revalidated. With a session it shows the profile, feed and packs, and picks a
// pack. It then syncs that pack's files for the current OS, starts the game and reports a Discord
// status around the game's lifetime. Exit codes: 0 on success, 1 with no session, 2 for any
// LauncherApiException.
var config = AppStorage.LoadConfig();
var storage = new AppStorage(config.DataDirName);
var settings = storage.LoadSettings();
using var http = new HttpClient();
var api = new ApiClient(http, new Uri(config.ApiUrl));

try
{
    var branding = await api.GetBrandingAsync();
    storage.SaveBranding(branding);
    var logo = await new AssetCache(http, storage.Root).GetAsync(branding.Assets.Logo, TimeSpan.FromHours(1));
    Console.WriteLine($"{branding.ProjectName}, логотип: {logo}");

    if (args is ["logout"])
    {
        // The saved session, if there is one, is invalidated on the server first. The local copy
        // is cleared either way.
        if (storage.LoadSession() is { } old) await api.LogoutAsync(old);
        storage.ClearSession();
        Console.WriteLine("Вы вышли.");
        return 0;
    }

    // Вход по паролю, иначе — сохранённая сессия, при протухшем токене перевыпущенная.
    var session = args.Length >= 2
        ? await api.LoginAsync(args[0], args[1])
        : storage.LoadSession() is { } saved ? await api.EnsureValidAsync(saved) : null;
    if (session is null)
    {
        Console.WriteLine("Нет сессии. Войдите: example <логин> <пароль> [сборка]");
        return 1;
    }
    // The session is persisted only with RememberMe. The no-argument path above reads it back on
    // the next run.
    if (settings.RememberMe) storage.SaveSession(session);

    // discord stays null when the user turned the status off or branding has no Discord section.
    // Status then prints and sends nothing, so the calls below need no checks of their own.
    await using var discord = settings.DiscordStatus && branding.Discord is { } d ? new DiscordPresence(d.AppId) : null;
    async Task Status(int pid, Presence? presence, string what)
    {
        if (discord is not null)
            Console.WriteLine($"Discord, {what}: {(await discord.SetAsync(pid, presence) ? "принят" : "не принят")}");
    }
    await Status(Environment.ProcessId, DiscordStatus.ForLauncher(branding, DateTimeOffset.Now), "в лаунчере");

    var profile = await api.GetProfileAsync(session);
    Console.WriteLine($"Игрок {session.Profile.Name}: {profile.Balances.Premium.Amount} {branding.Currencies.Premium}, " +
                      $"{profile.Balances.Game.Amount} {branding.Currencies.Game}");
    var feed = await api.GetFeedAsync();
    foreach (var news in feed.News) Console.WriteLine($"Новость: {news.Title}");
    if (feed.Tips.Count > 0) Console.WriteLine($"Совет: {feed.Tips[Random.Shared.Next(feed.Tips.Count)]}");

    var packs = await api.GetPacksAsync();
    foreach (var p in packs)
        Console.WriteLine($"Сборка {p.Code}: {p.Title}, {DiscordStatus.KindLabel(p.Kind)}, онлайн {p.Online}, " +
                          $"обслуживание: {(p.Maintenance ? "да" : "нет")}");
    // The third argument wins, else the last used pack; if no code matches, the first listed pack
    // is used. Example: "example me pw sky" picks sky, while "example me pw" looks for
    // settings.LastPack.
    var pack = packs.FirstOrDefault(p => p.Code == (args.Length > 2 ? args[2] : settings.LastPack)) ?? packs[0];

    // Any OS that is neither Windows nor macOS is asked for as linux.
    var platform = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";
    var manifest = await api.GetManifestAsync(pack.Code, platform);
    var gameDir = storage.GameDir(settings, pack.Code);
    var result = await new FileSync(http).SyncAsync(gameDir, manifest.Files, new PhaseLog());
    Console.WriteLine($"{gameDir}: файлов {result.Files}, скачано {result.Downloaded} ({result.BytesDownloaded} байт), удалено {result.Removed}");

    var psi = LaunchBuilder.Build(manifest, session, new LaunchOptions(gameDir, settings.RamMb, settings.JavaPath,
        settings.Width, settings.Height, settings.Fullscreen, SiteUrl: branding.Urls.Site));
    using var game = GameProcess.Start(psi, session);
    Console.WriteLine(LaunchBuilder.Describe(psi, session));
    await Status(game.Id, DiscordStatus.ForGame(branding, pack, DateTimeOffset.Now), "в игре");
    // LastPack is saved only once the game has started, through a copy of settings with that one
    // field replaced.
    storage.SaveSettings(settings with { LastPack = pack.Code });

    await game.WaitForExitAsync();
    Console.WriteLine($"Игра завершилась с кодом {game.ExitCode}; журнал: {Path.Combine(gameDir, "logs", "launcher-latest.log")}");
    await Status(Environment.ProcessId, DiscordStatus.ForLauncher(branding, DateTimeOffset.Now), "снова в лаунчере");
    // A null presence clears the status before the launcher exits.
    await Status(Environment.ProcessId, null, "статус снят");
    return 0;
}
catch (LauncherApiException e)
{
    Console.WriteLine(e.Message);
    return 2;
}

// Печатает смену фазы синхронизации; вызывается синхронно, в том числе из параллельных скачиваний.
sealed class PhaseLog : IProgress<SyncProgress>
{
    /// <summary>
    /// The last phase printed. A line goes out only when the phase changes, and the lock stops
    /// concurrent Report calls from printing the same change twice.
    /// </summary>
    string? _phase;

    public void Report(SyncProgress p)
    {
        lock (this)
            if (p.Phase != _phase)
                Console.WriteLine($"Синхронизация: {_phase = p.Phase}, файлов {p.FilesTotal}");
    }
}
