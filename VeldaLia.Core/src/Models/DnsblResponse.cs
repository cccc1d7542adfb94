using System.Text.Json.Serialization;

namespace VeldaLia.Models;

/// <summary>DNSBL check response from server.</summary>
public record DnsblResponse(
    [property: JsonPropertyName("servers_checked")] int ServersChecked = 0,
    [property: JsonPropertyName("servers_listed")] int ServersListed = 0,
    [property: JsonPropertyName("servers_blocked")] int ServersBlocked = 0,
    [property: JsonPropertyName("listed")] List<DnsblIpStatus>? Listed = null,
    [property: JsonPropertyName("blocked")] List<DnsblIpStatus>? Blocked = null,
    [property: JsonPropertyName("all")] List<DnsblIpStatus>? All = null
);
