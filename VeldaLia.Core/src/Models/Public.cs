using System.Text.Json.Serialization;

namespace VeldaLia.Models;

/// <summary>GET /whoami: the address and country the API sees this machine at.</summary>
public record WhoAmIInfo(
    [property: JsonPropertyName("ip")] string? Ip = null,
    [property: JsonPropertyName("country")] string? Country = null);

/// <summary>GET /version?platform=windows: the newest and the oldest allowed client, per-arch hashes.</summary>
public record VersionInfo(
    [property: JsonPropertyName("latest_client_version")] string LatestClientVersion,
    [property: JsonPropertyName("min_client_version")] string MinClientVersion,
    [property: JsonPropertyName("latest_windows_x64_sha256")] string? LatestWindowsX64Sha256 = null,
    [property: JsonPropertyName("latest_windows_arm64_sha256")] string? LatestWindowsArm64Sha256 = null);

/// <summary>
/// GET /canary: the signed statement, its detached signature and the signing key's fingerprint;
/// it is stale once NextUpdate has passed.
/// </summary>
public record WarrantCanary(
    [property: JsonPropertyName("statement")] string? Statement = null,
    [property: JsonPropertyName("signature")] string? Signature = null,
    [property: JsonPropertyName("fingerprint")] string? Fingerprint = null,
    [property: JsonPropertyName("published_at")] DateTimeOffset? PublishedAt = null,
    [property: JsonPropertyName("next_update")] DateTimeOffset? NextUpdate = null);
