/*
 * Holds one IP's DNSBL check result as a JSON-mapped record with snake_case field names, plus a
 * derived flag for results that were blocked but not listed.
 */
using System.Text.Json.Serialization;

namespace VeldaLia.Models;

/// <summary>DNSBL status for a specific IP address.</summary>
public record DnsblIpStatus(
    [property: JsonPropertyName("ip")] string Ip,
    [property: JsonPropertyName("server_id")] string ServerId,
    [property: JsonPropertyName("location")] string Location,
    [property: JsonPropertyName("listed")] bool Listed,
    [property: JsonPropertyName("blocked")] bool Blocked = false,
    [property: JsonPropertyName("listings")] Dictionary<string, string>? Listings = null,
    [property: JsonPropertyName("last_checked")] string? LastChecked = null
)
{
    /// <summary>
    /// True only when Blocked is true and Listed is false: Blocked=true, Listed=false gives true,
    /// while Listed=true gives false whatever Blocked is.
    /// </summary>
    public bool IsUnknown => Blocked && !Listed;
}
