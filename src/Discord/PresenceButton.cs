namespace Launcher.Core.Discord;

/// <summary>Кнопка в Rich Presence Discord: подпись и ссылка.</summary>
public sealed record PresenceButton(string Label, string Url);
