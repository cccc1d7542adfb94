using System.Text.Json.Serialization;

namespace VeldaLia.Models;

/// <summary>
/// POST /connect's answer: the tunnel parameters, the session's id and the control token the
/// service's keepalive sends. PresharedKey is replaced by the key unsealed from PskBox.
/// </summary>
public record ConnectResponse
{
    [JsonPropertyName("tunnel_ip")] public string TunnelIp { get; init; } = "";
    [JsonPropertyName("dns")] public string? Dns { get; init; }
    [JsonPropertyName("server_public_key")] public string ServerPublicKey { get; init; } = "";
    [JsonPropertyName("server_endpoint")] public string ServerEndpoint { get; init; } = "";
    [JsonPropertyName("preshared_key")] public string? PresharedKey { get; init; }
    [JsonPropertyName("psk_box")] public string? PskBox { get; init; }
    [JsonPropertyName("connection_id")] public string ConnectionId { get; init; } = "";
    [JsonPropertyName("control_token")] public string? ControlToken { get; init; }
}

/// <summary>POST /connect/multihop's answer: the entry's tunnel parameters and the circuit.</summary>
public record MultiHopResponse : ConnectResponse
{
    [JsonPropertyName("entry_country")] public string EntryCountry { get; init; } = "";
    [JsonPropertyName("relay_country")] public string RelayCountry { get; init; } = "";
    [JsonPropertyName("exit_country")] public string ExitCountry { get; init; } = "";
    [JsonPropertyName("hops")] public int Hops { get; init; }
    [JsonPropertyName("pq_enabled")] public bool PqEnabled { get; init; }
}
