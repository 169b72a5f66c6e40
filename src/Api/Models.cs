/*
 * Records for the branding reply: a colour theme whose first ten values are positional and always
 * passed, plus optional extra colours and per-mode strings.
 */
namespace Launcher.Core.Api;

public sealed record BrandModes(string? Minigame = null, string? Modded = null, string? Event = null);

/// <summary>
/// Trailing parameters default to null, so a theme without the extra colours or Modes still
/// deserializes.
/// </summary>
public sealed record BrandTheme(
    string Background,
    string Foreground,
    string Card,
    string Muted,
    string MutedForeground,
    string Border,
    string Primary,
    string PrimaryForeground,
    string Accent,
    string Radius,
    string? Surface = null,
    string? Gold = null,
    string? GoldForeground = null,
    string? Glow = null,
    string? Success = null,
    string? Warning = null,
    string? Danger = null,
    BrandModes? Modes = null);
