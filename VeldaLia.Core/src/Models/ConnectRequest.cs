using System.Text.Json.Serialization;

namespace VeldaLia.Models;

/// <summary>
/// POST /connect: the server and this device's WireGuard public key. PqPub is filled per call
/// with a fresh post-quantum key the server seals the preshared key to.
/// </summary>
public record ConnectRequest(
    [property: JsonPropertyName("server_id")] string ServerId,
    [property: JsonPropertyName("public_key")] string PublicKey)
{
    [JsonPropertyName("pq_pub")] public string? PqPub { get; init; }
}

/// <summary>
/// POST /connect/multihop: the entry server, the exit country and, when one is pinned, the exit
/// server; the server picks the rest of the circuit.
/// </summary>
public record MultiHopRequest(
    [property: JsonPropertyName("server_id")] string ServerId,
    [property: JsonPropertyName("public_key")] string PublicKey,
    [property: JsonPropertyName("exit_country")] string ExitCountry,
    [property: JsonPropertyName("exit_server_id")] string? ExitServerId = null)
{
    [JsonPropertyName("pq_pub")] public string? PqPub { get; init; }
}

/// <summary>GET /servers. A free tier's list names the locations it may not use.</summary>
public record ServerListResponse(
    [property: JsonPropertyName("servers")] List<ServerInfo> Servers,
    [property: JsonPropertyName("is_free_tier")] bool? IsFreeTier = null,
    [property: JsonPropertyName("locked_locations")] List<LockedLocation>? LockedLocations = null);
