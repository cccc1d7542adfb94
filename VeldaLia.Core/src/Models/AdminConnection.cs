using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace VeldaLia.Models;

/// <summary>
/// Represents an active VPN connection as returned by the admin API.
/// </summary>
public record AdminConnection(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("user_id")] string UserId,
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("server_id")] string ServerId,
    [property: JsonPropertyName("tunnel_ip")] string TunnelIp,
    [property: JsonPropertyName("server_endpoint")] string? ServerEndpoint = null,
    [property: JsonPropertyName("multi_hop")] bool MultiHop = false,
    [property: JsonPropertyName("circuit_id")] string? CircuitId = null,
    [property: JsonPropertyName("created_at")] string? CreatedAt = null,
    [property: JsonPropertyName("expires_at")] string? ExpiresAt = null);

/// <summary>
/// Response wrapper for the admin connections list endpoint.
/// </summary>
public record AdminConnectionsResponse(
    [property: JsonPropertyName("connections")] List<AdminConnection>? Connections = null);
