using System.Text.Json.Serialization;

namespace VeldaLia.Models;

/// <summary>One VPN server as GET /servers lists it. Location is the ISO country code.</summary>
public record ServerInfo(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("location")] string Location,
    [property: JsonPropertyName("city")] string City,
    [property: JsonPropertyName("load")] double Load,
    [property: JsonPropertyName("active_peers")] int ActivePeers,
    [property: JsonPropertyName("pq_enabled")] bool PqEnabled,
    [property: JsonPropertyName("p2p_enabled")] bool P2pEnabled,
    [property: JsonPropertyName("online")] bool Online)
{
    [JsonPropertyName("free")] public bool Free { get; init; }

    [JsonPropertyName("public_ip")] public string? PublicIp { get; init; }

    [JsonPropertyName("obfuscation_port")] public int? ObfuscationPort { get; init; }

    /// <summary>Measured by this client; never sent by the API.</summary>
    [JsonIgnore] public int? LatencyMs { get; set; }

    /// <summary>The country's flag emoji, built from the two-letter code.</summary>
    [JsonIgnore]
    public string Flag => Location is { Length: 2 } cc && char.IsAsciiLetter(cc[0]) && char.IsAsciiLetter(cc[1])
        ? char.ConvertFromUtf32(0x1F1E6 + char.ToUpperInvariant(cc[0]) - 'A') + char.ConvertFromUtf32(0x1F1E6 + char.ToUpperInvariant(cc[1]) - 'A')
        : "🌐";
}
