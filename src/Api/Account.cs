/*
 * Immutable records carry account details, wallet balances, loyalty tier, login results, an active
 * session and an error payload. Session derives a hyphenated UUID from its profile id on each
 * read.
 */
using System.Text.Json.Serialization;

namespace Launcher.Core.Api;

public sealed record Balances(WalletAmount Premium, WalletAmount Game);

public sealed record Loyalty(long TotalSpent, string Tier);

public sealed record AccountInfo(string Id, string Email);

public sealed record UserProfile(
    AccountInfo User,
    IReadOnlyList<PlayerProfile> Profiles,
    Balances Balances,
    Loyalty Loyalty);

public sealed record GameProfile(string Id, string Name);

public sealed record AuthResult(
    string AccessToken,
    string ClientToken,
    IReadOnlyList<GameProfile> AvailableProfiles,
    GameProfile SelectedProfile);

public sealed record Session(
    string AccessToken,
    string ClientToken,
    GameProfile Profile)
{
    /// <summary>
    /// Profile.Id must be 32 hex digits without hyphens, or ParseExact throws FormatException.
    /// JsonIgnore keeps this derived value out of serialized JSON.
    /// </summary>
    [JsonIgnore]
    public string DashedUuid => Guid.ParseExact(Profile.Id, "N").ToString("D");
}

public sealed record MojangError(string Error, string ErrorMessage);
