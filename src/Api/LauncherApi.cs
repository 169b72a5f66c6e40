/*
 * Declares immutable records for launcher API data: a manifest with release details and a file
 * list, a public feed of news and tips, player profiles with texture references, and wallet
 * amounts. They hold values only.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Launcher.Core.Api;

public sealed record ManifestRelease(
    string Version,
    string GameVersion,
    string AssetIndex,
    string MainClass,
    IReadOnlyList<string> JvmArgs,
    IReadOnlyList<string> GameArgs,
    string ManifestSha256);

/// <summary>
/// Pack is nullable and may be absent, while Release, Yggdrasil and Files are declared
/// non-nullable.
/// </summary>
public sealed record Manifest(
    ManifestPack? Pack,
    ManifestRelease Release,
    string Yggdrasil,
    IReadOnlyList<ManifestFile> Files);

/// <summary>Verejný feed: novinky + tipy.</summary>
public sealed record FeedNews(
    string Slug,
    string Title,
    string? Tag,
    string TagKind,
    DateTimeOffset PublishedAt,
    string Url);

public sealed record LauncherFeed(
    IReadOnlyList<FeedNews> News,
    IReadOnlyList<string> Tips);

/// <summary>
/// Width is optional and is null when the constructor omits it.
/// </summary>
public sealed record TextureRef(string Url, int? Width = null);

/// <summary>Profil hráča: UUID + meno + textúry.</summary>
public sealed record PlayerProfile(
    string Uuid,
    string Id,
    string Name,
    TextureRef? Skin = null,
    TextureRef? Cape = null);

/// <summary>Riadok hráčovej peňaženky.</summary>
public sealed record WalletAmount(string Code, long Amount);
