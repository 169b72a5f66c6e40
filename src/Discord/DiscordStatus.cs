using System;
using Launcher.Core.Api;

namespace Launcher.Core.Discord;

// Содержимое статуса. Лежит отдельно от моста, чтобы тот оставался о
// Discord'е, а не о брендинге.
public static class DiscordStatus
{
    /// <summary>
    /// Returns null when the branding has no Discord section, so no status is shown. A blank
    /// tagline falls back to the label for the pack kind.
    /// </summary>
    public static Presence? ForGame(Branding b, PackSummary pack, DateTimeOffset since) =>
        b.Discord is not null
            ? Make(b, pack.Title, string.IsNullOrWhiteSpace(pack.Tagline) ? KindLabel(pack.Kind) : pack.Tagline, since)
            : null;

    // Idle: игрок в лаунчере и выбирает сервер.
    public static Presence? ForLauncher(Branding b, DateTimeOffset since) =>
        b.Discord is not null ? Make(b, "В лаунчере", "Выбирает сервер", since) : null;

    /// <summary>
    /// Unknown or empty kinds fall through to mini-games.
    /// </summary>
    public static string KindLabel(string kind) => kind switch
    {
        "modded" => "Модовый сервер",
        "event" => "Ивент",
        _ => "Мини-игры",
    };

    // Общий холст статуса: логотип и имя проекта, две ссылки на сайт.
    static Presence Make(Branding b, string details, string state, DateTimeOffset since)
    {
        // The trailing slash is trimmed so "site/" gives "site/download", not "site//download".
        var site = b.Urls.Site.TrimEnd('/');
        return new Presence(details, state, since,
            LargeImage: b.Assets.Mark ?? b.Assets.Logo,
            LargeText: b.ProjectName,
            Buttons:
            [
                new PresenceButton("Сайт", site),
                new PresenceButton("Скачать лаунчер", $"{site}/download"),
            ]);
    }
}
