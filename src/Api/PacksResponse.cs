/*
 * Immutable records describing packs in a listing and in a manifest, along with the files a
 * manifest lists.
 */
namespace Launcher.Core.Api;

/// <summary>
/// Trailing parameters have defaults, so a summary built without them gets Kind "minigame",
/// Capacity 0, Maintenance false and null text fields.
/// </summary>
public sealed record PackSummary(
    string Code,
    string Title,
    string ServerGroup,
    string McVersion,
    string Loader,
    int JavaMajor,
    int MinRamMb,
    PackRelease Release,
    int Online,
    string Kind = "minigame",
    int Capacity = 0,
    string? Description = null,
    string? Tagline = null,
    string? BannerUrl = null,
    string? Accent = null,
    string? Season = null,
    bool Maintenance = false,
    string? Notice = null
);

public sealed record PacksResponse(System.Collections.Generic.IReadOnlyList<PackSummary> Packs);

public sealed record ManifestFile(string Path, string Platform, string Kind, string Sha256, long Size, string Url, bool Overwrite);

/// <summary>
/// Repeats the first seven PackSummary fields, with no release, online count or display details.
/// </summary>
public sealed record ManifestPack(
    string Code,
    string Title,
    string ServerGroup,
    string McVersion,
    string Loader,
    int JavaMajor,
    int MinRamMb
);
