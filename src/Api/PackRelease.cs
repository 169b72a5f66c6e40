/*
 * One immutable release record: version, manifest SHA-256 string and offset-aware publish time.
 */
namespace Launcher.Core.Api;

public sealed record PackRelease(string Version, string ManifestSha256, DateTimeOffset PublishedAt);
