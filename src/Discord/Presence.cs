using System;
using System.Collections.Generic;

namespace Launcher.Core.Discord;

// То, что лаунчер показывает в статусе Discord'а: две строки текста, время начала,
// картинка с подписью и до двух ссылок.
public sealed record Presence(
    string Details,
    string State,
    DateTimeOffset? Since = null,
    string? LargeImage = null,
    string? LargeText = null,
    IReadOnlyList<PresenceButton>? Buttons = null);
