/*
 * Nested immutable records form one Branding value, and record equality compares every field,
 * nested records included.
 */
namespace Launcher.Core.Api;

/// <summary>Внешность проекта: имя, адреса, валюты, тема, ассеты.</summary>
public sealed record Branding(
    string ProjectName,
    BrandUrls Urls,
    BrandCurrencies Currencies,
    BrandTheme Theme,
    BrandAssets Assets,
    BrandDiscord? Discord = null);

/// <summary>
/// Recovery is the only optional address; the other five are required strings.
/// </summary>
public sealed record BrandUrls(
    string Site,
    string Auth,
    string Yggdrasil,
    string Textures,
    string Register,
    string? Recovery = null);

public sealed record BrandCurrencies(string Premium, string Game);

/// <summary>
/// Only Logo and Favicon are required; the other assets default to null.
/// </summary>
public sealed record BrandAssets(
    string Logo,
    string Favicon,
    string? Mark = null,
    string? Emblem = null,
    string? Art = null,
    string? Banner = null,
    string? Background = null);

public sealed record BrandDiscord(string AppId);
